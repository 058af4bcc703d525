/*
 * Stand-in for BepInEx 6's preloader side: the game and BepInEx folders (Paths), the patcher base
 * class and its attribute. GameHost sets the paths and calls Initialize as BepInEx's preloader does.
 */
using System;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; set; } = "";
        public static string BepInExRootPath { get; set; } = "";
        public static string ConfigPath => System.IO.Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Preloader.Core.Patching
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PatcherPluginInfoAttribute : Attribute
    {
        public PatcherPluginInfoAttribute(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BasePatcher
    {
        protected BasePatcher() { Log = new ManualLogSource(GetType().Name); }

        public ManualLogSource Log { get; }

        public virtual void Initialize() { }
    }
}
