// Stand-in for BepInEx: the plugin attribute, BaseUnityPlugin with its Config, a ConfigFile kept in
// BepInEx/config/<GUID>.cfg, and the chainloader's part of adding each plugin of an assembly to a GameObject.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }

        public string GUID { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Adds every [BepInPlugin] class of the assembly to one manager GameObject; adding it runs its Awake.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            MethodInfo add = typeof(GameObject).GetMethod(nameof(GameObject.AddComponent));
            return assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin)) && type.GetCustomAttribute<BepInPlugin>() is object)
                .Select(type => (BaseUnityPlugin)add.MakeGenericMethod(type).Invoke(manager, null))
                .ToList();
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract object BoxedValue { get; set; }
        internal object BoxedDefault;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; BoxedDefault = value; }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override object BoxedValue { get => _value; set => _value = (T)value; }
    }

    /// <summary>
    /// Values read from the file when it is opened; a bound entry takes its stored value, and every bind
    /// or change writes the whole file back.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    _stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = description };
            if (_stored.TryGetValue((section, key), out string text))
            {
                try { entry.BoxedValue = TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in group)
                {
                    text.AppendLine("## " + entry.Description);
                    text.AppendLine("# Setting type: " + entry.BoxedDefault.GetType().Name);
                    text.AppendLine("# Default value: " + Format(entry.BoxedDefault));
                    text.AppendLine(entry.Key + " = " + Format(entry.BoxedValue)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private static string Format(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
