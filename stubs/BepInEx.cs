// Stand-in for the BepInEx mod loader: plugin attributes, BaseUnityPlugin with its logger and config,
// the config file reader and the Chainloader that loads plugin classes, dependencies first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's BepInEx folder; the host sets it.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it; in BepInEx, setting a ConfigEntry's Value also saves
        /// the config file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>Reads a plugin's .cfg: a "[Section]" line, then "Key = value" lines.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// Reads the file once if it exists and never creates it, unlike BepInEx's ConfigFile,
        /// which can create and save the file.
        /// </summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    var eq = line.IndexOf('=');
                    _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Reads only: a missing key gives defaultValue, and the description is ignored, while
            // BepInEx's Bind also writes the entry and its description into the .cfg.
            var value = _values.TryGetValue(section + "." + key, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
            return new ConfigEntry<T> { Value = value };
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plugin class of the given assemblies, each on a GameObject of its own, after the
        /// plugins it depends on; one whose hard dependency is missing is not loaded.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            // BepInEx's Chainloader.Start takes no arguments and finds plugins in the DLLs of its
            // plugins folder; this stub loads the classes of the assemblies passed in.
            PluginInfos.Clear();
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var log = new ManualLogSource("BepInEx");
            var done = new HashSet<string>();

            void Load(string guid)
            {
                if (!done.Add(guid)) return;
                var type = types[guid];
                var deps = type.GetCustomAttributes<BepInDependency>().ToList();
                foreach (var d in deps.Where(d => types.ContainsKey(d.DependencyGUID))) Load(d.DependencyGUID);
                var missing = deps.FirstOrDefault(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { log.LogError($"{guid} needs {missing.DependencyGUID}, which is not loaded"); return; }
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var info = PluginInfos[guid] = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                var go = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(type);
            }

            foreach (var guid in types.Keys.ToList()) Load(guid);
        }
    }
}
