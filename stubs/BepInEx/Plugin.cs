// Stand-in for BepInEx's plug-in side: BaseUnityPlugin, [BepInPlugin], PluginInfo, Paths, Chainloader, ManualLogSource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
        public string GUID { get; }
        public string Name { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    /// <summary>Folders BepInEx works in; the host sets them before it loads the plug-in.</summary>
    public static partial class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(BepInExRootPath, "config");
    }

    public abstract partial class BaseUnityPlugin
    {
        private ConfigFile config;
        private ManualLogSource logger;
        private PluginInfo info;

        // Made on first use, so they are ready when AddComponent runs Awake.
        public PluginInfo Info => info ??= new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the host fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        private void Log(string level, object data) => Console.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
    }
}
