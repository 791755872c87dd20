// Stand-in for BepInEx 6 and its IL2CPP loader: the plug-in attribute, the plug-in's base class
// with its log, its settings file under BepInEx/config and the components it adds, which run
// every frame on one kept manager object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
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
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object Default;

        internal abstract object Boxed { get; }

        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : value.ToString();
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            Default = value = defaultValue;
        }

        // Setting the value saves the file.
        public T Value
        {
            get => value;
            // In this stub, every assignment writes the file, even when the new value equals the
            // one already held; BepInEx returns early on an unchanged value.
            set { this.value = value; file.Save(); }
        }

        internal override object Boxed => value;

        internal void Load(string text)
        {
            Type t = typeof(T);
            value = (T)(t.IsEnum ? Enum.Parse(t, text, true) : Convert.ChangeType(text, t));
        }
    }

    // "[Section]" headers and "Key = value" lines; each key written with its description and default.
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (read.TryGetValue((section, key), out string text))
            {
                // A value that cannot be parsed is dropped silently here and the default is kept.
                // BepInEx also keeps the default, but it logs a warning.
                try { entry.Load(text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { }
            }
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                sb.Append($"[{section.Key}]\n\n");
                foreach (ConfigEntryBase e in section)
                    sb.Append($"## {e.Description}\n# Setting type: {e.Default.GetType().Name}\n# Default value: {ConfigEntryBase.Text(e.Default)}\n{e.Key} = {ConfigEntryBase.Text(e.Boxed)}\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        static GameObject manager;

        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        public abstract void Load();

        public T AddComponent<T>() where T : MonoBehaviour
        {
            ClassInjector.RegisterTypeInIl2Cpp<T>();
            if (manager == null) manager = new GameObject("BepInEx_Manager");
            return manager.AddComponent<T>();
        }
    }
}
