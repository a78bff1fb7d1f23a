// Stand-in for BepInEx's chainloader: loads plug-in assemblies, orders the plug-ins so that each comes after
// those it depends on (BepInDependency), and starts each on its own GameObject named after its GUID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    public static partial class Chainloader
    {
        /// <summary>An absent dependency does not stop a plug-in; its own code reports what it misses.
        /// Exceptions thrown by a plug-in's Awake propagate to the caller.</summary>
        public static List<BaseUnityPlugin> Load(IEnumerable<string> dllPaths)
        {
            var found = new List<(Type type, BepInPlugin meta, string path)>();
            foreach (var path in dllPaths)
                foreach (var type in Assembly.LoadFrom(path).GetTypes())
                    if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        found.Add((type, meta, path));

            var byGuid = found.ToDictionary(p => p.meta.GUID);
            var ordered = new List<(Type type, BepInPlugin meta, string path)>();
            var seen = new HashSet<string>();
            void Visit((Type type, BepInPlugin meta, string path) plugin)
            {
                if (!seen.Add(plugin.meta.GUID)) return;
                foreach (var dependency in plugin.type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var needed)) Visit(needed);
                ordered.Add(plugin);
            }
            foreach (var plugin in found) Visit(plugin);

            var loaded = new List<BaseUnityPlugin>();
            foreach (var (type, meta, path) in ordered)
            {
                var go = new GameObject(meta.GUID);
                go.SetActive(false);
                var plugin = (BaseUnityPlugin)go.AddComponent(type);
                plugin.Info = new PluginInfo { Metadata = meta, Location = System.IO.Path.GetFullPath(path) };
                loaded.Add(plugin);
                go.SetActive(true);
            }
            return loaded;
        }
    }
}
