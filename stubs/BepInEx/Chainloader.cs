// Stand-in for the BepInEx mod loader: loading the plugins of the given assemblies.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>
        /// Adds every [BepInPlugin] plugin type of the assemblies to one manager object, as the
        /// loader does: AddComponent constructs each, then runs its Awake.
        /// </summary>
        public static void Start(string gameRoot, params Assembly[] assemblies)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Plugins.Clear();

            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract
                && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin), false));
            foreach (var type in types)
                Plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
        }
    }
}
