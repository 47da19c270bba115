// Stand-in for the Unity engine: Application, Debug, Random, Resources, settings statics, layers and scenes (written from the plug-in's calls; not Unity's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event UnityAction onBeforeRender;
        internal static Delegate[] BeforeRenderList => onBeforeRender?.GetInvocationList() ?? Array.Empty<Delegate>();
        public static event LogCallback logMessageReceived;
        internal static void Log(string msg, string stack, LogType t) => logMessageReceived?.Invoke(msg, stack, t);
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string unityVersion { get; set; } = "6000.0.0f1";
        static string streaming;
        /// <summary>
        /// This, version and unityVersion can be set here, unlike Unity's read-only properties;
        /// when unset, the path falls back to Game_Data/StreamingAssets under the working
        /// directory.
        /// </summary>
        public static string streamingAssetsPath { get => streaming ?? Path.Combine(Environment.CurrentDirectory, "Game_Data", "StreamingAssets"); set => streaming = value; }
        /// <summary>
        /// Only raises Engine.QuitRequested: frames keep running while they are driven, and
        /// behaviours get OnApplicationQuit at the end of a RunFrame, whereas Unity's player shuts
        /// down.
        /// </summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Debug
    {
        static void Write(LogType t, string msg, string stack = "")
        {
            (t == LogType.Log ? Console.Out : Console.Error).WriteLine(t == LogType.Log ? msg : $"[{t}] {msg}" + (stack.Length > 0 ? "\n" + stack : ""));
            Application.Log(msg, stack, t);
        }
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Write(LogType.Exception, $"{exception?.GetType().Name}: {exception?.Message}", exception?.StackTrace ?? "");
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 0, so every run draws the same sequence; Unity seeds its generator
        /// differently on each start.
        /// </summary>
        static System.Random rng = new(0);
        public static float value => (float)rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Query(typeof(T), true, true).Cast<T>().ToArray();
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, and 1920 by 1080 unless set; Unity's are read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Direct3D11;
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
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal SceneManager.Data D => SceneManager.Get(handle);
        public string name => D?.name;
        public bool IsValid() => D != null;
        public GameObject[] GetRootGameObjects()
        {
            var h = handle;
            return Object.all.Values.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.sceneRef.handle == h).ToArray();
        }
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        internal class Data { public int handle; public string name; public bool loaded; }
        static readonly List<Data> scenes = new();
        static readonly List<(string name, LoadSceneMode mode)> pending = new();
        static Data ddol; static int active, nextHandle = 1;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        internal static Data Get(int h) => h == 0 ? null : ddol?.handle == h ? ddol : scenes.FirstOrDefault(s => s.handle == h && s.loaded);
        internal static Scene DontDestroyScene => new() { handle = (ddol ??= new Data { handle = nextHandle++, name = "DontDestroyOnLoad", loaded = true }).handle };
        public static Scene GetActiveScene() { if (Get(active) == null) active = CreateScene("Main").handle; return new() { handle = active }; }
        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.IsValid() || scene.handle == active) return scene.IsValid();
            active = scene.handle; return true;
        }
        public static Scene CreateScene(string sceneName)
        {
            var d = new Data { handle = nextHandle++, name = sceneName, loaded = true };
            scenes.Add(d); return new Scene { handle = d.handle };
        }
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Any name is accepted and queued for the next RunFrame, which builds the scene through
        /// Engine.SceneContent; Unity refuses scene names that are not in the build.
        /// </summary>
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
                if (mode == LoadSceneMode.Single) { SetActiveScene(s); }
                Engine.BuildScene(s);
                sceneLoaded?.Invoke(s, mode);
            }
        }
    }
}
