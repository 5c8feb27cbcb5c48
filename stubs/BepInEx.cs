// Stand-in for the plug-in loader (BepInEx, .Configuration, .Bootstrap, .Logging): plug-ins with a
// logger, a plain .cfg config file and their metadata, created in dependency order by Chainloader.Load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var i) ? i : new PluginInfo { Metadata = meta };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Creates each plug-in on a GameObject of its own, after the plug-ins it depends on; a
        /// missing hard dependency skips it.
        /// </summary>
        public static void Load(params Type[] plugins)
        {
            var meta = plugins.ToDictionary(t => ((BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin))).GUID);
            IEnumerable<BepInDependency> Deps(Type t) => Attribute.GetCustomAttributes(t, typeof(BepInDependency)).Cast<BepInDependency>();
            var left = meta.Keys.ToList();
            while (left.Count > 0)
            {
                string next = left.FirstOrDefault(g => Deps(meta[g]).All(d => !left.Contains(d.DependencyGUID))) ?? left[0];
                left.Remove(next);
                var type = meta[next];
                var missing = Deps(type).FirstOrDefault(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { Console.WriteLine($"[Error  :   BepInEx] {next} needs {missing.DependencyGUID}; skipped."); continue; }
                var info = PluginInfos[next] = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) };
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes straight to the console, where BepInEx passes the entry to its log listeners
        /// instead.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of [Section] headers and Key = Value lines, read at the start and written on each change.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        /// <summary>
        /// saveOnInit is ignored here: a missing file is not written, while BepInEx writes it at
        /// once. In this stub the file first appears at the first Bind.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public IEnumerable<ConfigEntryBase> Entries => _entries;

        /// <summary>
        /// Binding a section and key that is already bound adds a second entry here, where BepInEx
        /// returns the existing entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_read.TryGetValue((section, key), out var text)) e.SetSerializedValue(text);
            _entries.Add(e);
            Save();
            return e;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (var g in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine($"[{g.Key}]\n");
                foreach (var e in g)
                    w.WriteLine($"## {e.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.Text(e.DefaultValue)}\n{e.Key} = {e.GetSerializedValue()}\n");
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
        public string GetSerializedValue() => Text(BoxedValue);
        /// <summary>
        /// Text that does not convert throws here, where BepInEx logs a warning and keeps the
        /// current value.
        /// </summary>
        public void SetSerializedValue(string text) => BoxedValue = Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) { _value = defaultValue; }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        public T Value
        {
            get => _value;
            set { if (Equals(_value, value)) return; _value = value; ConfigFile.Save(); }
        }
    }
}
