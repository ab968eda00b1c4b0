// Stand-in for the mod loader's settings (BepInEx.Configuration): a real .cfg file with sections,
// described entries and value checks (a range clamps, a list restricts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        /// <summary>The nearest acceptable value; one that cannot be mended comes back unchanged.</summary>
        public virtual object Clamp(object value) { return value; }
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx's range constructor throws when minValue is not below maxValue, but this stub
        /// takes any pair. With a reversed pair, IsValid is false for every value.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }
        public override object Clamp(object value) { return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value; }
        public override string ToDescriptionString() { return "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue); }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// BepInEx throws when no acceptable values are given, but this stub accepts an empty list,
        /// which no value passes.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        /// <summary>
        /// There is no list Clamp here, so Fix sends an unlisted value back to DefaultValue.
        /// BepInEx's AcceptableValueList clamps such a value to its first acceptable value instead.
        /// </summary>
        public override bool IsValid(object value) { return value is T v && AcceptableValues.Contains(v); }
        public override string ToDescriptionString() { return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Write(v))); }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description ?? ""; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; Description = description; }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedDefault { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T current;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, string found)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            current = Fix(defaultValue);
            if (found != null) { try { current = Fix((T)ConfigFile.Read(found, typeof(T))); } catch (Exception) { } }
        }

        public T DefaultValue { get; }
        public override object BoxedDefault => DefaultValue;
        public override object BoxedValue => current;

        /// <summary>Setting checks the value like a read from the file, then saves the file.</summary>
        public T Value
        {
            get => current;
            // The file is saved at once, but no SettingChanged event is raised, unlike BepInEx's
            // ConfigEntry.
            set { value = Fix(value); if (Equals(current, value)) { return; } current = value; ConfigFile.Save(); }
        }

        T Fix(T v)
        {
            var a = Description.AcceptableValues;
            if (a == null || a.IsValid(v)) { return v; }
            object c = a.Clamp(v);
            return a.IsValid(c) ? (T)c : DefaultValue;
        }
    }

    /// <summary>One .cfg file. Values in the file that no entry has bound yet are kept and written back.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> found = new Dictionary<(string, string), string>();
        readonly bool saveOnInit;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            this.saveOnInit = saveOnInit;
            if (File.Exists(configPath)) { Load(); }
            if (saveOnInit) { Save(); }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            lock (entries)
            {
                var old = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (old != null) { return (ConfigEntry<T>)old; }
                found.TryGetValue((section, key), out string text);
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""), text);
                entries.Add(entry);
                if (saveOnInit) { Save(); }
                return entry;
            }
        }

        void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) { continue; }
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) { found[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim(); }
            }
        }

        /// <summary>Writes every section in the order it was first bound, its entries in bind order.</summary>
        public void Save()
        {
            lock (entries)
            {
                var b = new StringBuilder();
                var sections = entries.Select(e => e.Section).Concat(found.Keys.Select(k => k.Item1)).Distinct();
                foreach (string s in sections)
                {
                    b.Append('[').Append(s).Append("]\n");
                    foreach (var e in entries.Where(e => e.Section == s))
                    {
                        b.Append('\n');
                        foreach (string d in e.Description.Description.Split('\n')) { if (d.Length > 0) { b.Append("## ").Append(d).Append('\n'); } }
                        b.Append("# Setting type: ").Append(e.BoxedDefault.GetType().Name).Append('\n');
                        b.Append("# Default value: ").Append(Write(e.BoxedDefault)).Append('\n');
                        if (e.Description.AcceptableValues != null) { b.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n'); }
                        b.Append(e.Key).Append(" = ").Append(Write(e.BoxedValue)).Append('\n');
                    }
                    foreach (var k in found.Keys.Where(k => k.Item1 == s && !entries.Any(e => e.Section == s && e.Key == k.Item2)))
                    {
                        b.Append('\n').Append(k.Item2).Append(" = ").Append(found[k]).Append('\n');
                    }
                    b.Append('\n');
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
                File.WriteAllText(ConfigFilePath, b.ToString());
            }
        }

        internal static string Write(object v)
        {
            return v switch
            {
                bool x => x ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => v?.ToString() ?? "",
            };
        }

        internal static object Read(string text, Type t)
        {
            if (t == typeof(string)) { return text; }
            if (t.IsEnum) { return Enum.Parse(t, text, true); }
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }
}
