/*
 * Stand-in for the BepInEx loader: the plugin base class (logger, config file, info), the plugin
 * attribute, the config folder, the list of loaded plugins, and a log source printing to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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

    /// <summary>A loaded plugin: its attribute.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public static class Paths
    {
        /// <summary>The config folder; the host sets it before loading plugins.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    /// <summary>
    /// Made from the [BepInPlugin] attribute of the subclass: Logger named by the plugin's Name,
    /// Config at ConfigPath/GUID.cfg (the folder is created), and Info.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plugin by GUID; the host fills it.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        private void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ": " + SourceName + "] " + data); }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
