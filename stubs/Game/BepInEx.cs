// Stand-in for the mod loader BepInEx (BepInEx, BepInEx.Configuration): the plug-in base class,
// its attributes, the config folder, a small working config file and a console logger.
// Only the members the plug-in calls, plus the few setters the host's part needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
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

    public static class Paths
    {
        // Set by the host: <game>/BepInEx/config.
        public static string ConfigPath { get; set; } = ".";
    }

    // Lines look like BepInEx's console: [Info   :TwitchDrones] text
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; }
        internal string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        public override object BoxedValue => value;
        public event EventHandler SettingChanged;

        // Setting a new value writes the file and raises SettingChanged.
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    // The file BepInEx keeps: [Section], "## description" lines and "Key = Value" lines. Values
    // that no Bind has asked for yet are kept as they are read.
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<string> storedOrder = new List<string>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string id = section + "\n" + line.Substring(0, eq).Trim();
                if (!stored.ContainsKey(id)) storedOrder.Add(id);
                stored[id] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// Section and key names are not checked here; BepInEx throws ArgumentException for names
        /// that contain characters such as =, [ or ].
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var e in entries)
                if (e.Section == section && e.Key == key) return (ConfigEntry<T>)e;
            T value = defaultValue;
            if (stored.TryGetValue(section + "\n" + key, out string text))
            {
                // A value that cannot be read silently keeps the default here, whereas BepInEx
                // logs a warning that the value could not be parsed and will be ignored.
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (Exception) { }
            }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sections = new List<string>();
            var body = new Dictionary<string, StringBuilder>();
            StringBuilder Part(string section)
            {
                if (!body.TryGetValue(section, out var sb)) { sections.Add(section); body[section] = sb = new StringBuilder(); }
                return sb;
            }
            var bound = new HashSet<string>();
            foreach (var e in entries)
            {
                bound.Add(e.Section + "\n" + e.Key);
                var sb = Part(e.Section);
                // Only the description is written above a key; BepInEx also writes the setting's
                // type and default value as # comment lines.
                if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
            }
            foreach (string id in storedOrder)
            {
                if (bound.Contains(id)) continue;
                string[] parts = id.Split('\n');
                Part(parts[0]).Append(parts[1]).Append(" = ").Append(stored[id]).Append("\n\n");
            }
            var text = new StringBuilder();
            foreach (string section in sections) text.Append('[').Append(section).Append("]\n\n").Append(body[section]);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // No header line is written; BepInEx starts the file with a line naming the plug-in
            // and its version.
            File.WriteAllText(path, text.ToString());
        }
    }
}
