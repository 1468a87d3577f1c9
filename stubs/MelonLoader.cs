// Stand-in for MelonLoader, the host that loads the mod: not the real loader. It holds the mod
// base classes with the lifecycle the host calls, a logger that prints, the registered melons,
// the assembly-level info attribute, and preferences kept in a file in the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    /// <summary>
    /// Imitates the loader's side of a mod's life. Register attaches info, a named logger and a
    /// Harmony instance, and records the melon in a shared list, which Melon&lt;T&gt;.Instance
    /// searches from the newest entry back. Preferences are categories built on demand from a plain
    /// key = value file, and each entry takes its saved text when there is one. Save rewrites the
    /// whole file from every loaded category, and Unload forgets them so that the next
    /// CreateCategory reads the file again.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    public sealed class MelonAssembly
    {
        public Assembly Assembly { get; }
        public string Location { get; }
        public MelonAssembly(Assembly a) { Assembly = a; Location = a.Location; }
    }

    public abstract class MelonBase
    {
        public static readonly List<MelonBase> RegisteredMelons = new();
        public MelonInfoAttribute Info { get; internal set; }
        public MelonAssembly MelonAssembly { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        /// <summary>What the loader does for one melon: fills in its info, logger and Harmony
        /// instance and adds it to the registered melons.</summary>
        public void Register(MelonInfoAttribute info, Assembly asm)
        {
            Info = info;
            MelonAssembly = new MelonAssembly(asm);
            LoggerInstance = new MelonLogger.Instance(info.Name);
            HarmonyInstance = new HarmonyLib.Harmony(asm.FullName);
            RegisteredMelons.Add(this);
        }

        public void Unregister()
        {
            RegisteredMelons.Remove(this);
            HarmonyInstance?.UnpatchAll(HarmonyInstance.Id);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class Melon<T> where T : MelonBase
    {
        public static T Instance
        {
            get
            {
                for (int i = MelonBase.RegisteredMelons.Count - 1; i >= 0; i--)
                    if (MelonBase.RegisteredMelons[i] is T t) return t;
                return null;
            }
        }
    }

    public static class MelonLogger
    {
        /// <summary>Every line printed, for the host to read back.</summary>
        public static readonly List<string> Lines = new();
        public static Action<string> Output = Console.WriteLine;

        public sealed class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string s) => Write("[" + _name + "] " + s);
            public void Warning(string s) => Write("[" + _name + "] [WARNING] " + s);
            public void Error(string s) => Write("[" + _name + "] [ERROR] " + s);
        }

        static void Write(string line)
        {
            lock (Lines) Lines.Add(line);
            Output?.Invoke(line);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract string Text { get; }
        internal abstract void Load(string text);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
        internal override void Load(string text)
        {
            // Saved text goes through Convert.ChangeType with the invariant culture, and any value
            // that fails to convert silently becomes the default; the file is written as plain
            // unquoted lines, not as the TOML that MelonLoader itself uses.
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch { Value = DefaultValue; }
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        readonly List<MelonPreferences_Entry> _entries = new();
        // Keys and values read from the file, whether or not an entry was made for them.
        internal readonly Dictionary<string, string> Raw = new();
        internal MelonPreferences_Category(string id) { Identifier = id; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string id, T defaultValue, string displayName = null, string description = null)
        {
            foreach (var e in _entries)
                if (e.Identifier == id && e is MelonPreferences_Entry<T> same) return same;
            var entry = new MelonPreferences_Entry<T> { Identifier = id, Description = description, DefaultValue = defaultValue, Value = defaultValue };
            if (Raw.TryGetValue(id, out var text)) entry.Load(text);
            _entries.Add(entry);
            return entry;
        }

        public bool DeleteEntry(string id)
        {
            bool had = Raw.Remove(id);
            had |= _entries.RemoveAll(e => e.Identifier == id) > 0;
            return had;
        }

        public void SaveToFile() => MelonPreferences.Save();

        internal IEnumerable<string> Lines()
        {
            yield return "[" + Identifier + "]";
            var done = new HashSet<string>();
            foreach (var e in _entries)
            {
                if (e.Description != null) yield return "# " + e.Description;
                yield return e.Identifier + " = " + e.Text;
                done.Add(e.Identifier);
            }
            foreach (var kv in Raw) if (!done.Contains(kv.Key)) yield return kv.Key + " = " + kv.Value;
        }
    }

    public static class MelonPreferences
    {
        /// <summary>The preferences file, in the working folder unless the host points it elsewhere.</summary>
        public static string FilePath = Path.Combine(Environment.CurrentDirectory, "MelonPreferences.cfg");
        static readonly Dictionary<string, MelonPreferences_Category> _cats = new();

        public static MelonPreferences_Category CreateCategory(string id)
        {
            if (_cats.TryGetValue(id, out var c)) return c;
            c = new MelonPreferences_Category(id);
            if (File.Exists(FilePath))
            {
                string section = null;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (section == id && eq > 0) c.Raw[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            _cats[id] = c;
            return c;
        }

        public static void Save()
        {
            var lines = new List<string>();
            foreach (var c in _cats.Values) { lines.AddRange(c.Lines()); lines.Add(""); }
            File.WriteAllLines(FilePath, lines);
        }

        /// <summary>What a restart of the game does: forgets every category, so the next
        /// CreateCategory reads the file again.</summary>
        public static void Unload() => _cats.Clear();
    }
}
