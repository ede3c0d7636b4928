// Stand-in for the BepInEx loader (host program, not rebuilt): the plug-in base class, the
// plug-in attribute, the loader's paths, its log sources and its plug-in registry. Only the
// members that src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version)
        { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub drops the guid and flags, whereas the loader's attribute keeps them as
        /// DependencyGUID and Flags and uses them to order plug-ins and to skip those whose hard
        /// dependencies are missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>The loader's folders. The stand-in roots them at the current folder unless a
    /// host sets them first.</summary>
    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        /// <summary>
        /// This stub fixes the name at "Game", where the loader takes it from the running game's
        /// executable.
        /// </summary>
        public static string ProcessName { get; set; } = "Game";

        /// <summary>Roots every folder under <paramref name="gameRoot"/>, as the loader does for a game.</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = gameRoot;
            BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    /// <summary>A plug-in: a MonoBehaviour with its own config file and log source.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // Without a BepInPlugin attribute this stub falls back to the type name, where the
            // loader's base constructor throws.
            string guid = meta?.GUID ?? GetType().Name;
            // Location is built from the plug-in name here rather than taken from the path the
            // assembly was actually loaded from.
            Info = new PluginInfo
            {
                Metadata = meta,
                Location = Path.Combine(Paths.PluginPath, (meta?.Name ?? GetType().Name), GetType().Assembly.GetName().Name + ".dll"),
                Instance = this,
            };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false);
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Bootstrap.Chainloader.PluginInfos[guid] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static UnityEngine.GameObject ManagerObject { get; private set; }

        /// <summary>The loader's part: one kept manager object, and the plug-in added to it (its Awake runs).</summary>
        public static BaseUnityPlugin Start(Type pluginType)
        {
            if (!ManagerObject)
            {
                ManagerObject = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            return (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    /// <summary>The loader's log: each source's lines go to every listener.</summary>
    public static class Logger
    {
        public static event EventHandler<LogEventArgs> LogEvent;
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
        internal static void Raise(LogEventArgs e) => LogEvent?.Invoke(e.Source, e);
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Raise(new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
