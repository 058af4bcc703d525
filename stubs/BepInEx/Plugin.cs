/*
 * Stand-in for BepInEx 6's IL2CPP plugin side: the BepInPlugin attribute and BasePlugin with its
 * Log, its Config at BepInEx/config/<guid>.cfg, AddComponent and the Load/Unload pair. GameHost
 * creates the plugin and calls Load as BepInEx's chainloader does.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;


namespace BepInEx
{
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
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;

        public T AddComponent<T>() where T : global::UnityEngine.Component
        {
            var host = new global::UnityEngine.GameObject(typeof(T).FullName);
            global::UnityEngine.Object.DontDestroyOnLoad(host);
            return host.AddComponent<T>();
        }
    }
}
