// Stands in for the BepInEx loader: the plug-in base class with its config file and log source, and the plug-in attributes.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files; the host sets it before it adds a plug-in.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }

        public string ProcessName { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Runs when the component is created, so Awake already sees the plug-in's config file
        /// (Paths.ConfigPath/GUID.cfg) and its log source.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
