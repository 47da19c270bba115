// Stand-in for BepInEx 5: ManualLogSource writing to the console and BepInEx/LogOutput.log (written from the plug-in's calls; not BepInEx's code).
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each line straight to the console and LogOutput.log, not through BepInEx's log
    /// listeners; LogLevel lacks BepInEx's None, Fatal and All.
    /// </summary>
    [Flags] public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        static readonly object gate = new();
        internal static readonly ManualLogSource Loader = new("BepInEx");
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public static string LogFile => Path.Combine(Paths.BepInExRootPath, "LogOutput.log");

        public void Log(LogLevel level, object data) => Write(level, data, true);
        internal void Write(LogLevel level, object data, bool console)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (gate)
            {
                if (console) Console.WriteLine(line);
                try { Directory.CreateDirectory(Paths.BepInExRootPath); File.AppendAllText(LogFile, line + Environment.NewLine); }
                catch (IOException) { }
            }
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
