// Stand-in for the mod loader's plugin API: a plugin is a MonoBehaviour with its own config file
// at BepInEx/config/<GUID>.cfg under the working folder, and a logger that prints.
using System;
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
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            // The path is resolved against the working folder here, while BepInEx puts plugin
            // config files in its config folder under the game's root, whatever the working folder
            // is.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}
