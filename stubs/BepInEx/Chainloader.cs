// Stand-in for BepInEx 5: the Chainloader that loads the plug-ins from BepInEx/plugins (written from the plug-in's calls; not BepInEx's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static bool unityHooked;

        // The host's call: gameRoot holds BepInEx/. Every *.dll under BepInEx/plugins is loaded (an assembly
        // already loaded under the same name is used as it is), and each [BepInPlugin] BaseUnityPlugin class
        // is added to a GameObject of its own; its constructor makes its Config and Logger before Awake.
        public static void Start(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            File.WriteAllText(ManualLogSource.LogFile, "");
            var log = ManualLogSource.Loader;
            if (!unityHooked)
            {
                // The game's own Debug.Log lines go into LogOutput.log too (Unity already printed them).
                unityHooked = true;
                var unity = new ManualLogSource("Unity Log");
                Application.logMessageReceived += (text, stack, type) => unity.Write(type switch
                {
                    LogType.Log => LogLevel.Info, LogType.Warning => LogLevel.Warning, _ => LogLevel.Error,
                }, type == LogType.Exception ? text + "\n" + stack : text, false);
            }
            log.LogMessage("Chainloader started");
            var found = new List<(Type type, BepInPlugin meta, string location)>();
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly asm;
                try
                {
                    var name = AssemblyName.GetAssemblyName(file).Name;
                    asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? ByName(name) ?? Assembly.LoadFrom(file);
                }
                catch (Exception e) { log.LogWarning($"Skipping {file}: {e.GetType().Name}: {e.Message}"); continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    if (!t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() is { } meta)
                        found.Add((t, meta, file));
            }
            log.LogInfo($"{found.Count} plugins to load");
            foreach (var (type, meta, _) in found.OrderBy(p => p.meta.GUID, StringComparer.Ordinal))
            {
                if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: GUID {meta.GUID} is already loaded"); continue; }
                var info = new PluginInfo { Metadata = meta };
                PluginInfos[meta.GUID] = info;
                log.LogInfo($"Loading [{info}]");
                try
                {
                    var go = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e) { log.LogError($"Error loading [{info}]: {(e is TargetInvocationException { InnerException: { } ie } ? ie : e)}"); }
            }
            log.LogMessage("Chainloader startup complete");
        }

        // A host that references the assembly itself (a test) gets its own copy rather than a second one.
        static Assembly ByName(string name) { try { return Assembly.Load(new AssemblyName(name)); } catch (FileNotFoundException) { return null; } }
    }
}
