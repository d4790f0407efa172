// Stand-in for BepInEx 5's plugin side: BaseUnityPlugin, the plugin attributes, PluginInfo and the chainloader,
// which loads plugin types in dependency order and fills Chainloader.PluginInfos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that does not parse throws in this stub, whereas BepInEx stores
            // null for it.
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()
                       ?? throw new InvalidOperationException($"{GetType().Name} has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info)
                ? info
                : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            // This stub passes saveOnInit true, so the .cfg file is written at once. BepInEx
            // passes false here and also hands the file the plugin's metadata.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }

    public static class Paths
    {
        /// <summary>The game's folder: the current directory, as when the game is started from its own folder.</summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject managerObject;

        /// <summary>
        /// Host entry: loads the given plugin types as BepInEx does, dependencies first, each as a component on
        /// the chainloader's persistent object. A plugin whose hard dependency is missing is skipped.
        /// </summary>
        public static void Start(params Type[] pluginTypes)
        {
            var log = new ManualLogSource("BepInEx");
            if (managerObject == null)
            {
                managerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(managerObject);
            }
            var byGuid = new Dictionary<string, (Type type, BepInPlugin meta)>();
            foreach (Type t in pluginTypes)
            {
                var meta = (BepInPlugin)t.GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
                if (meta == null) { log.LogWarning($"Skipping type [{t.FullName}]: no BepInPlugin attribute."); continue; }
                // A repeated GUID keeps the type given last in this stub, whereas BepInEx loads
                // only the highest version of it.
                byGuid[meta.GUID] = (t, meta);
            }
            log.LogInfo($"{byGuid.Count} plugin{(byGuid.Count == 1 ? "" : "s")} to load");

            var order = new List<string>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (order.Contains(guid) || !visiting.Add(guid)) return;
                foreach (BepInDependency dep in byGuid[guid].type.GetCustomAttributes(typeof(BepInDependency), true))
                    if (byGuid.ContainsKey(dep.DependencyGUID)) Visit(dep.DependencyGUID);
                order.Add(guid);
            }
            foreach (string guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            foreach (string guid in order)
            {
                (Type type, BepInPlugin meta) = byGuid[guid];
                bool missing = false;
                foreach (BepInDependency dep in type.GetCustomAttributes(typeof(BepInDependency), true))
                {
                    if ((dep.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0 || PluginInfos.ContainsKey(dep.DependencyGUID)) continue;
                    log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has a missing dependency: {dep.DependencyGUID}");
                    missing = true;
                }
                if (missing || PluginInfos.ContainsKey(guid)) continue;
                var info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                PluginInfos[guid] = info;
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                try
                {
                    info.Instance = (BaseUnityPlugin)managerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}");
                }
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
