// Stand-in for BepInEx's plugin base, attributes, Paths and Chainloader: loads plugin types in dependency order onto BepInEx_Manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new Version(Version);
        }
    }

    /// <summary>
    /// BepInEx also has a constructor taking a GUID and a minimum version; this one takes only
    /// flags, so versions are never checked.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(BepInExRootPath, "config");

        // Stand-in: where BepInEx lives; starts a new LogOutput.log there.
        public static void SetRoot(string dir)
        {
            BepInExRootPath = Path.GetFullPath(dir);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            Directory.CreateDirectory(ConfigPath);
            File.Delete(Path.Combine(BepInExRootPath, "LogOutput.log"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        static readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
        static GameObject manager;
        static bool unityLog;

        // Stand-in: loads these plugin types as BepInEx loads the plugins folder.
        public static void Load(IEnumerable<Type> plugins)
        {
            if (!unityLog)
            {
                unityLog = true;
                var ul = Logging.Logger.CreateLogSource("Unity Log");
                Application.logMessageReceived += (m, _, t) =>
                    ul.Log(t == LogType.Log ? LogLevel.Info : t == LogType.Warning ? LogLevel.Warning : LogLevel.Error, m);
            }
            var infos = plugins.Where(t => t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (t, i: new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>(), Dependencies = t.GetCustomAttributes<BepInDependency>().ToList() }))
                .ToDictionary(x => x.i.Metadata.GUID);
            var order = new List<string>();
            void Visit(string g, HashSet<string> seen)
            {
                if (order.Contains(g) || !infos.ContainsKey(g) || !seen.Add(g)) return;
                foreach (var d in infos[g].i.Dependencies) Visit(d.DependencyGUID, seen);
                order.Add(g);
            }
            foreach (var g in infos.Keys.OrderBy(g => g)) Visit(g, new HashSet<string>());
            log.LogInfo($"{order.Count} plugins to load");
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            foreach (var g in order)
            {
                var (type, info) = infos[g];
                if (PluginInfos.ContainsKey(g))
                {
                    log.LogWarning($"Skipping [{info}] because it is already loaded");
                    continue;
                }
                var missing = info.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{info}]");
                PluginInfos[g] = info;
                try { info.Instance = (BaseUnityPlugin)manager.AddComponent(type); }
                catch (Exception e)
                {
                    PluginInfos.Remove(g);
                    log.LogError($"Error loading [{info}] : {(e is TargetInvocationException { InnerException: { } x } ? x : e)}");
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        // Stand-in: forgets every plugin, for a fresh start.
        public static void Reset()
        {
            PluginInfos.Clear();
            if (manager != null) UnityEngine.Object.Destroy(manager);
            manager = null;
        }
    }
}
