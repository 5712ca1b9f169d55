// Stand-in for the BepInEx loader: written from the plug-in's calls, not from BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BepInEx
{
    /// <summary>Base of a plug-in: its log, its own config file and its PluginInfo (set up before Awake).</summary>
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = BepInPlugin.Of(GetType());
            Info = meta != null && Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var i) ? i : new PluginInfo(meta);
            Info.Instance = this;
            Logger = new Logging.ManualLogSource(meta?.Name ?? GetType().Name);
        }
        public PluginInfo Info { get; }
        protected Logging.ManualLogSource Logger { get; }
        private Configuration.ConfigFile _config;
        public Configuration.ConfigFile Config => _config ??= new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, (Info.Metadata?.GUID ?? GetType().Name) + ".cfg"), false);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = System.Version.Parse(version); }
        public string GUID { get; } public string Name { get; } public Version Version { get; }
        internal static BepInPlugin Of(Type t) => t.GetCustomAttribute<BepInPlugin>();
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
    }

    /// <summary>A loaded plug-in: its BepInPlugin metadata and the component instance.</summary>
    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata) { Metadata = metadata; }
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata?.Name + " " + Metadata?.Version;
    }

    public static class Paths
    {
        /// <summary>`BepInEx/config` under the current folder, unless the host calls SetRoot.</summary>
        public static string ConfigPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        /// <summary>Host: the BepInEx folder lives under <paramref name="dataDir"/> (config in dataDir/BepInEx/config).</summary>
        public static void SetRoot(string dataDir) => ConfigPath = Path.Combine(Path.GetFullPath(dataDir), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    /// <summary>A named log that writes each line to the console as `[Level  :Source] text`.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host: load a plug-in type the way the loader does: its PluginInfo is listed, then a
        /// GameObject (kept across scenes) gets the component, so its Awake runs.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var meta = BepInPlugin.Of(pluginType) ?? throw new ArgumentException(pluginType + " has no [BepInPlugin]");
            if (PluginInfos.TryGetValue(meta.GUID, out var old) && old.Instance != null) return old.Instance;
            var info = new PluginInfo(meta);
            PluginInfos[meta.GUID] = info;
            var go = new UnityEngine.GameObject(meta.Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var p = (BaseUnityPlugin)go.AddComponent(pluginType);
            info.Instance = p;
            return p;
        }
        public static T LoadPlugin<T>() where T : BaseUnityPlugin => (T)LoadPlugin(typeof(T));
        /// <summary>Host: load every plug-in of an assembly (as the loader does with each dll of its folder).</summary>
        public static void LoadPlugins(Assembly asm)
        {
            foreach (Type t in asm.GetTypes()) if (typeof(BaseUnityPlugin).IsAssignableFrom(t) && BepInPlugin.Of(t) != null) LoadPlugin(t);
        }

        /// <summary>Host/tests: forget every loaded plug-in (after the engine destroyed the objects).</summary>
        public static void Reset() => PluginInfos.Clear();
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony API that Lib.Harmony lacks.</summary>
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this Harmony's Id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
