/*
 * Stands in for BepInEx's Chainloader: Start finds the [BepInPlugin] classes in the DLLs of the
 * plug-ins folder and creates them after the plug-ins they depend on (hard or soft), skipping with a
 * log line one whose hard dependency is missing. Each enters PluginInfos just before it is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start()
        {
            var found = new SortedDictionary<string, Type>(StringComparer.Ordinal);
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                // One already loaded (e.g. by the host) is used as it is, so its types stay the host's.
                string name = AssemblyName.GetAssemblyName(file).Name;
                Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                    ?? Assembly.LoadFrom(file);
                foreach (Type t in asm.GetTypes())
                    if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
                        found[meta.GUID] = t;
            }

            var manager = new GameObject("BepInEx_Manager");
            var visited = new HashSet<string>();
            void Load(string guid)
            {
                if (!visited.Add(guid)) return;
                Type type = found[guid];
                var deps = type.GetCustomAttributes<BepInDependency>().ToList();
                foreach (BepInDependency d in deps)
                    if (found.ContainsKey(d.DependencyGUID)) Load(d.DependencyGUID);

                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                var missing = deps.Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency
                    && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    return;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = PluginInfos[guid] = new PluginInfo { Metadata = meta };
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
            foreach (string guid in found.Keys) Load(guid);
        }
    }
}
