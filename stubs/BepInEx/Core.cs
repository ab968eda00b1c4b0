// Stand-in for the mod loader's core (BepInEx, BepInEx.Logging, BepInEx.Unity.IL2CPP): the plug-in
// attribute, the folders the host sets, the plug-in base class and the log source.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Folders the host points at a folder of its own.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; }
        public static string BepInExRootPath { get; set; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>The host creates the plug-in, sets Log and Config, then calls Load.</summary>
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; set; }
        public ConfigFile Config { get; set; }
        public abstract void Load();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
    }

    /// <summary>Writes each line to the console and, when BepInExRootPath is set, to its LogOutput.log.</summary>
    public class ManualLogSource
    {
        static readonly object FileLock = new object();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Console.WriteLine(line);
            if (!string.IsNullOrEmpty(Paths.BepInExRootPath))
            {
                lock (FileLock) { File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine); }
            }
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }
    }
}
