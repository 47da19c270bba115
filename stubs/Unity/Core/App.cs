// Stand-in for the Unity engine: Application, Debug, Random, Resources, settings statics, layers and scenes (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event UnityAction onBeforeRender;
        internal static Delegate[] BeforeRenderList => onBeforeRender?.GetInvocationList() ?? Array.Empty<Delegate>();
        public static event LogCallback logMessageReceived;
        internal static void Log(string msg, string stack, LogType t) => logMessageReceived?.Invoke(msg, stack, t);
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string unityVersion { get; set; } = "6000.0.0f1";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        static string data, streaming, persistent;
        public static string dataPath { get => data ??= Path.Combine(Environment.CurrentDirectory, "Game_Data"); set => data = value; }
        public static string streamingAssetsPath { get => streaming ?? Path.Combine(dataPath, "StreamingAssets"); set => streaming = value; }
        public static string persistentDataPath { get => persistent ??= Path.Combine(Path.GetTempPath(), "Game"); set => persistent = value; }
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Debug
    {
        static void Write(LogType t, string msg, string stack = "")
        {
            (t == LogType.Log ? Console.Out : Console.Error).WriteLine(t == LogType.Log ? msg : $"[{t}] {msg}");
            Application.Log(msg, stack, t);
        }
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, $"{exception?.GetType().Name}: {exception?.Message}", exception?.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    public static class Random
    {
        static System.Random rng = new(0);
        public static float value => (float)rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Query(typeof(T), true, true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Query(type, true, true).ToArray();
        public static AsyncOperation UnloadUnusedAssets() => new();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> prefs = new();
        public static bool HasKey(string key) => prefs.ContainsKey(key);
        public static void DeleteKey(string key) => prefs.Remove(key);
        public static void DeleteAll() => prefs.Clear();
        public static void Save() { }
        public static void SetInt(string key, int value) => prefs[key] = value;
        public static void SetFloat(string key, float value) => prefs[key] = value;
        public static void SetString(string key, string value) => prefs[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) => prefs.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
        public static float lodBias { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public struct LayerMask
    {
        // Layers 0-5 as Unity names them; 6 on: the game's layers the plug-in looks up by name.
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Player", "Weapons", "Entities", "StaticDoodad", "Breakable", "Interactable" };
        int mask;
        public int value { get => mask; set => mask = value; }
        public static implicit operator int(LayerMask m) => m.mask;
        public static implicit operator LayerMask(int i) => new() { mask = i };
        public static string LayerToName(int layer) => layer >= 0 && layer < names.Length ? names[layer] : "";
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal SceneManager.Data D => SceneManager.Get(handle);
        public string name => D?.name;
        public string path => D == null ? "" : "Assets/Scenes/" + D.name + ".unity";
        public int buildIndex => D?.buildIndex ?? -1;
        public bool isLoaded => D?.loaded ?? false;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => D != null;
        public GameObject[] GetRootGameObjects()
        {
            var h = handle;
            return Object.all.Values.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.sceneRef.handle == h).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal class Data { public int handle, buildIndex; public string name; public bool loaded; }
        static readonly List<Data> scenes = new();
        static readonly List<(string name, LoadSceneMode mode)> pending = new();
        static Data ddol; static int active, nextHandle = 1;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        internal static Data Get(int h) => h == 0 ? null : ddol?.handle == h ? ddol : scenes.FirstOrDefault(s => s.handle == h && s.loaded);
        internal static Scene DontDestroyScene => new() { handle = (ddol ??= new Data { handle = nextHandle++, name = "DontDestroyOnLoad", buildIndex = -1, loaded = true }).handle };
        public static Scene GetActiveScene() { if (Get(active) == null) active = CreateScene("Main").handle; return new() { handle = active }; }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == active) return scene.IsValid();
            active = scene.handle; return true;
        }
        public static Scene CreateScene(string sceneName)
        {
            var d = new Data { handle = nextHandle++, name = sceneName, buildIndex = scenes.Count, loaded = true };
            scenes.Add(d); return new Scene { handle = d.handle };
        }
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => pending.Add((sceneName, mode));
        static void Unload(Data d)
        {
            if (d == null || !d.loaded || d == ddol) return;
            foreach (var g in new Scene { handle = d.handle }.GetRootGameObjects()) Object.DestroyImmediate(g);
            d.loaded = false;
        }
        internal static void ProcessPending()
        {
            while (pending.Count > 0)
            {
                var (name, mode) = pending[0]; pending.RemoveAt(0);
                if (mode == LoadSceneMode.Single) foreach (var d in scenes.ToArray()) Unload(d);
                var s = CreateScene(name);
                if (mode == LoadSceneMode.Single) { SetActiveScene(s); Time.levelStart = Time.timeRaw; }
                Engine.BuildScene(s);
                sceneLoaded?.Invoke(s, mode);
            }
        }
    }
}
