// Stand-in for BepInEx (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): the plug-in
// attribute and base class, a log that keeps what it is given, and a chainloader that loads plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The plug-in's settings file; this plug-in keeps no settings, so nothing is read or written.</summary>
    public class ConfigFile
    {
        public ConfigFile(string configPath) { ConfigFilePath = configPath; }
        public string ConfigFilePath { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info }

    public static class Logger
    {
        private static readonly List<string> lines = new List<string>();

        /// <summary>Every line logged by any source, oldest first, as "[Level:Source] text".</summary>
        public static string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
        internal static void Write(string line) { lock (lines) lines.Add(line); }
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write($"[{level}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID.</summary>
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Loads each plug-in assembly and puts every [BepInPlugin] class in it on the manager object,
        /// where Unity calls its Awake. A plug-in already loaded is not loaded again.
        /// </summary>
        public static void Start(params string[] pluginPaths)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (string path in pluginPaths)
                foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || Plugins.ContainsKey(metadata.GUID)) continue;
                    Plugins[metadata.GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
        }
    }
}
