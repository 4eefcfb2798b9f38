// Stand-in for the BepInEx mod loader: the plugin attribute, the plugin base class and the loader's folders.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Set here, not in Awake: AddComponent constructs the plugin, then runs its Awake.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }

    /// <summary>The loader's folders, under the game folder (set by Chainloader.Start).</summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // The start's default game folder is the current one.
        static Paths() => SetRoot(Directory.GetCurrentDirectory());

        internal static void SetRoot(string root)
        {
            GameRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(GameRootPath, "BepInEx", "config");
            PluginPath = Path.Combine(GameRootPath, "BepInEx", "plugins");
        }
    }
}
