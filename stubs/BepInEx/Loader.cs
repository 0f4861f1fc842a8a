// Stand-in for the mod loader: the plugin base class and attribute, a log source, the config
// file a user edits, and Chainloader.Load, which loads one plugin as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        internal ManualLogSource m_logger;

        protected ManualLogSource Logger => m_logger;
        public ConfigFile Config { get; internal set; }
        public PluginInfo Info { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where the plugins' .cfg files are.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Makes the plugin's game object, fills its Info, Logger and Config from its attribute and
        /// dll, then lets it wake.
        /// </summary>
        public static BaseUnityPlugin Load(Type type)
        {
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            var go = new GameObject("BepInEx_Manager");
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // BepInEx's plugin constructor fills Info, Logger and Config. Here they are filled
            // after AddComponent on the inactive object, so Awake sees them but the plugin's
            // constructor and field initializers do not.
            var plugin = (BaseUnityPlugin)go.AddComponent(type);
            plugin.Info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location, Instance = plugin };
            plugin.m_logger = new ManualLogSource(metadata.Name);
            plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            go.SetActive(true);
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Every line logged, as the stand-in's record of the log.</summary>
        public List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// BepInEx hands each entry to its log listeners. This stub keeps the line in Lines and
        /// prints it to the console instead.
        /// </summary>
        void Log(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings in a text file: [Section] lines, then "Key = value" lines with # comments above.
    /// Values in the file when it is read win over the defaults; every bind writes the file again.
    /// </summary>
    public class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<string, string> m_read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            string section = "";
            if (File.Exists(m_path))
                foreach (string line in File.ReadAllLines(m_path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (eq > 0) m_read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            // A value that does not parse keeps the default.
            if (m_read.TryGetValue(section + "." + key, out string text))
                try { entry.m_value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            // Binding the same section and key again adds a second entry here, where BepInEx
            // returns the entry already bound.
            m_entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            // Values read for keys that nothing binds are dropped when the file is written here,
            // where BepInEx writes such orphaned entries back.
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            using (var w = new StreamWriter(m_path))
                foreach (var section in m_entries.GroupBy(e => e.Section))
                {
                    w.WriteLine("[" + section.Key + "]");
                    foreach (ConfigEntryBase e in section)
                        w.WriteLine("\n# " + e.Description + "\n# Default value: " + e.Text(e.Default) + "\n" + e.Key + " = " + e.Text(e.Boxed));
                    w.WriteLine();
                }
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        internal abstract object Boxed { get; }
        internal abstract object Default { get; }
        internal string Text(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile m_file;
        internal T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            m_file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = m_value = defaultValue;
        }

        public T DefaultValue { get; }
        internal override object Boxed => m_value;
        internal override object Default => DefaultValue;

        public T Value
        {
            get => m_value;
            // Unlike BepInEx, setting a value raises no SettingChanged event.
            set { m_value = value; m_file.Save(); }
        }
    }
}
