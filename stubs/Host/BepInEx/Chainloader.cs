// Stand-in for BepInEx's Chainloader: loads BaseUnityPlugin classes with BepInPlugin from the assemblies it is
// given, dependencies first (BepInDependency), records them in PluginInfos and creates each on its own
// GameObject (its Awake runs). An assembly asked for by name (Type.GetType("T, Name")) that the runtime doesn't find is
// looked for among the loaded plug-ins' assemblies, as BepInEx resolves its plug-ins' assemblies. LoadPlugins and Reset
// are stand-in only.
using System;
using System.Collections.Generic;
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

        static Chainloader() => AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => PluginInfos.Values
            .Select(info => info.Instance?.GetType().Assembly).FirstOrDefault(a => a != null && a.GetName().Name == new AssemblyName(args.Name).Name);

        /// <summary>Stand-in only: forgets every loaded plug-in (the objects themselves go with Engine.Reset).</summary>
        public static void Reset() => PluginInfos.Clear();

        /// <summary>Stand-in only: loads the plug-in classes of the assemblies; returns the created instances.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var found = new Dictionary<string, (Type Type, BepInPlugin Meta, BepInDependency[] Deps)>();
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)).OrderBy(t => t.FullName))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        Log.LogWarning($"Skipping [{meta.Name} {meta.Version}]: a plugin with GUID {meta.GUID} is already loaded");
                        continue;
                    }
                    found[meta.GUID] = (type, meta, type.GetCustomAttributes<BepInDependency>().ToArray());
                }
            }

            // Dependencies first; ties by GUID.
            var order = new List<string>();
            var state = new Dictionary<string, bool>(); // false = visiting, true = done
            void Visit(string guid)
            {
                if (state.TryGetValue(guid, out bool done))
                {
                    if (!done) Log.LogError("Dependency cycle at " + guid);
                    return;
                }
                state[guid] = false;
                foreach (var dep in found[guid].Deps)
                    if (found.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                state[guid] = true;
                order.Add(guid);
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            var created = new List<BaseUnityPlugin>();
            foreach (var guid in order)
            {
                var (type, meta, deps) = found[guid];
                var missing = deps.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0
                    && !PluginInfos.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)new GameObject(meta.Name).AddComponent(type);
                    created.Add(info.Instance);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{meta.Name}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
                }
            }
            return created;
        }
    }
}
