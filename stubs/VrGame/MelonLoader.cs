// Stand-in for MelonLoader: MelonMod and its logger, preferences kept in UserData/MelonPreferences.cfg,
// coroutines stepped each frame, the assembly attributes, and the loader's part (MelonHost): create the mod
// that an assembly's MelonInfo names, initialize it, call it from each engine frame and deinitialize it on quit,
// when the game's hooks and menu go too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MelonLoader.Utils;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version, author and download link are ignored, while MelonLoader keeps them as the mod's
        /// info.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterTypeInIl2Cpp : Attribute { }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string text) => Write(null, text);
        public static void Warning(string text) => Write(null, "[WARNING] " + text);

        private static void Write(string source, string text) =>
            Console.WriteLine(source is null ? text : "[" + source + "] " + text);

        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) => Write(_name, text);
            public void Warning(string text) => Write(_name, "[WARNING] " + text);
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        /// <summary>
        /// The first step runs at once; the rest, one a frame.
        /// </summary>
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) Running.Add(routine);
            return routine;
        }

        /// <summary>
        /// Each routine gets one MoveNext per frame whatever it yielded, so a yielded
        /// WaitForSeconds or nested routine waits a single frame, unlike MelonLoader, which honours
        /// them.
        /// </summary>
        internal static void Step()
        {
            foreach (IEnumerator routine in Running.ToArray())
                if (!routine.MoveNext()) Running.Remove(routine);
        }

        internal static void Clear() => Running.Clear();
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static Dictionary<(string, string), string> _stored;

        internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        /// <summary>
        /// The value stored in the file for that entry, read once on first use.
        /// </summary>
        internal static string Stored(string category, string entry)
        {
            // The file is read as plain key = value lines under [section] headers, without the
            // TOML quoting and escaping MelonLoader uses, so a quoted string keeps its quotes.
            if (_stored is null)
            {
                _stored = new Dictionary<(string, string), string>();
                string section = string.Empty;
                if (File.Exists(FilePath))
                    foreach (string raw in File.ReadAllLines(FilePath))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                        else if (!line.StartsWith("#") && line.Contains('='))
                        {
                            int split = line.IndexOf('=');
                            _stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                        }
                    }
            }
            return _stored.TryGetValue((category, entry), out string text) ? text : null;
        }

        /// <summary>
        /// Writes every category, keeping what the file holds for categories not created in this run.
        /// </summary>
        internal static void Save()
        {
            foreach (MelonPreferences_Category category in Categories)
                foreach (MelonPreferences_Entry entry in category.Entries)
                {
                    Stored(category.Identifier, entry.Identifier);
                    _stored[(category.Identifier, entry.Identifier)] = entry.Text;
                }
            if (_stored is null) return;
            var text = new StringBuilder();
            foreach (var section in _stored.GroupBy(pair => pair.Key.Item1))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (var pair in section) text.AppendLine(pair.Key.Item2 + " = " + pair.Value);
                text.AppendLine();
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, text.ToString());
        }

        internal static void Unload()
        {
            Categories.Clear();
            _stored = null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        /// <summary>
        /// display_name and description are ignored here, while MelonLoader keeps them on the
        /// entry.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            string stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored is not null)
            {
                try { entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(stored); }
                catch (Exception) { }
            }
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        internal abstract string Text { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Text => Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The loader: it loads one mod assembly, drives the mod from the engine's frames and ends it on quit.
    /// </summary>
    public static class MelonHost
    {
        private static MelonMod _mod;

        public static MelonMod Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Engine.FixedStepped += FixedStep;
            Engine.Updated += Update;
            Engine.LateUpdated += LateUpdate;
            _mod.OnInitializeMelon();
            return _mod;
        }

        private static void FixedStep() => _mod.OnFixedUpdate();

        private static void Update()
        {
            _mod.OnUpdate();
            MelonCoroutines.Step();
        }

        private static void LateUpdate() => _mod.OnLateUpdate();

        /// <summary>
        /// Deinitializes the mod, saves the preferences and stops calling the mod.
        /// </summary>
        public static void Quit()
        {
            if (_mod is null) return;
            _mod.OnDeinitializeMelon();
            MelonPreferences.Save();
            MelonPreferences.Unload();
            MelonCoroutines.Clear();
            BoneLib.Hooking.Clear();
            BoneLib.BoneMenu.Page.Clear();
            Engine.FixedStepped -= FixedStep;
            Engine.Updated -= Update;
            Engine.LateUpdated -= LateUpdate;
            _mod = null;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
