// Stand-in for BepInEx 6 (IL2CPP): plain replacement so the plugin runs; not the real BepInEx.
// BepInPlugin, BasePlugin, ManualLogSource and a ConfigFile that really writes and rereads its .cfg
// in BepInEx's layout.
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        /// <summary>Where the default Config of a new plugin lives (BepInEx/config under the working directory).</summary>
        public static string ConfigDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        /// <summary>Every component added through AddComponent, in order; the host calls their Update/OnGUI.</summary>
        public static readonly List<MonoBehaviour> Components = new();

        private static GameObject? _manager;

        /// <summary>
        /// Like BepInEx: Log is named after the BepInPlugin name and Config is "&lt;GUID&gt;.cfg" in
        /// ConfigDirectory (not saved until something is bound). The host may replace both with Attach.
        /// </summary>
        protected BasePlugin()
        {
            var meta = (BepInPlugin?)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(ConfigDirectory, (meta?.GUID ?? GetType().FullName) + ".cfg"), false);
        }

        public ConfigFile Config { get; set; }
        public ManualLogSource Log { get; set; }

        public void Attach(ConfigFile config, ManualLogSource log)
        {
            Config = config;
            Log = log;
        }

        public abstract void Load();

        public virtual bool Unload() => true;

        /// <summary>Adds T to the shared manager GameObject (created on demand) and records it in Components.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            }
            var component = _manager.AddComponent<T>();
            lock (Components) Components.Add(component);
            return component;
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils
{
    /// <summary>Placeholder so the namespace exists; the plugin imports it but uses nothing from it.</summary>
    public static class MonoBehaviourExtensions { }
}

namespace BepInEx.Core.Logging.Interpolation
{
    /// <summary>Placeholder so the namespace exists; the plugin imports it but uses nothing from it.</summary>
    public sealed class BepInExLogInterpolatedStringHandler { }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        /// <summary>Every line logged by any source, as printed.</summary>
        public static readonly List<string> Lines = new();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Prints "[Level  :Source] text" to Console.Out and keeps the line.</summary>
        public void Log(LogLevel level, object? data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }

        public void LogWarning(object? data) => Log(LogLevel.Warning, data);
        public void LogInfo(object? data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition? other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object? defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }
        public abstract object? BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);

        /// <summary>Parses text from the file; text that does not parse is ignored with a warning (value kept).</summary>
        internal bool TrySetSerializedValue(string text, bool notify)
        {
            if (!ConfigFile.TryDeserialize(text, SettingType, out var value))
            {
                ConfigFile.Warnings.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: \"{text}\" is not a valid {SettingType.Name}");
                return false;
            }
            if (notify) BoxedValue = value;
            else SetQuietly(value);
            return true;
        }

        internal abstract void SetQuietly(object? value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>Setting a different value saves the file when ConfigFile.SaveOnConfigSet is true.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object? BoxedValue { get => Value; set => Value = (T)value!; }

        internal override void SetQuietly(object? value) => _value = (T)value!;
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Warnings = new("BepInEx");

        private readonly object _lock = new();
        private readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Entries on disk that nothing has bound yet, in file order; they are written back on Save.</summary>
        private readonly List<KeyValuePair<ConfigDefinition, string>> _orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Every bound entry, in bind order (the tests reset them to their defaults).</summary>
        public IReadOnlyList<ConfigEntryBase> Entries { get { lock (_lock) return _entries.ToArray(); } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription? description)
        {
            if (!IsSupported(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            bool save;
            ConfigEntry<T> entry;
            lock (_lock)
            {
                var existing = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (existing != null)
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException($"The setting {definition} is already bound with type {existing.SettingType.Name}.");
                }
                entry = new ConfigEntry<T>(this, definition, defaultValue, description ?? new ConfigDescription(""));
                int orphan = _orphans.FindIndex(p => p.Key.Equals(definition));
                // A value on disk wins over the default; a missing one is written out with the default.
                save = orphan < 0;
                if (orphan >= 0)
                {
                    entry.TrySetSerializedValue(_orphans[orphan].Value, notify: false);
                    _orphans.RemoveAt(orphan);
                }
                _entries.Add(entry);
            }
            if (save && SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Re-reads the file: bound entries take the values on disk (saving nothing), the rest become orphans.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                if (!File.Exists(ConfigFilePath)) return;
                _orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim().TrimStart('\uFEFF');
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    if (line.StartsWith('[') && line.EndsWith(']'))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    var entry = _entries.FirstOrDefault(e => e.Definition.Equals(definition));
                    if (entry != null) entry.TrySetSerializedValue(value, notify: false);
                    else
                    {
                        // The last occurrence wins, as for bound entries.
                        _orphans.RemoveAll(p => p.Key.Equals(definition));
                        _orphans.Add(new(definition, value));
                    }
                }
            }
        }

        /// <summary>
        /// Writes every bound entry (sections in order of first bind, entries in bind order) with its
        /// description and type comments, then keeps the unbound entries read from disk in their sections.
        /// </summary>
        public void Save()
        {
            lock (_lock)
            {
                var sections = _entries.Select(e => e.Definition.Section)
                    .Concat(_orphans.Select(p => p.Key.Section)).Distinct().ToList();
                var text = new StringBuilder();
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).Append("]\n\n");
                    foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                    {
                        if (!string.IsNullOrEmpty(entry.Description.Description))
                            text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(Serialize(entry.DefaultValue, entry.SettingType)).Append('\n');
                        if (entry.SettingType.IsEnum)
                            text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                        text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var orphan in _orphans.Where(p => p.Key.Section == section))
                        text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
                }
                string? dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        private static bool IsSupported(Type t) =>
            t == typeof(bool) || t == typeof(float) || t == typeof(double) || t == typeof(int) || t == typeof(long) || t == typeof(string) || t.IsEnum;

        internal static string Serialize(object? value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(string)) return Escape((string)value);
            if (type.IsEnum) return value.ToString()!;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        internal static bool TryDeserialize(string text, Type type, out object? value)
        {
            value = null;
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) { value = Unescape(text); return true; }
            if (type == typeof(bool)) { if (bool.TryParse(text, out bool b)) { value = b; return true; } return false; }
            if (type == typeof(float)) { if (float.TryParse(text, NumberStyles.Float, inv, out float f)) { value = f; return true; } return false; }
            if (type == typeof(double)) { if (double.TryParse(text, NumberStyles.Float, inv, out double d)) { value = d; return true; } return false; }
            if (type == typeof(int)) { if (int.TryParse(text, NumberStyles.Integer, inv, out int i)) { value = i; return true; } return false; }
            if (type == typeof(long)) { if (long.TryParse(text, NumberStyles.Integer, inv, out long l)) { value = l; return true; } return false; }
            if (type.IsEnum && Enum.TryParse(type, text, true, out var e)) { value = e; return true; }
            return false;
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        /// <summary>A drive path with single separators (C:\icons\a.png) is taken as written, as BepInEx does.</summary>
        private static string Unescape(string s)
        {
            if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^""?\w:\\(?!\\)(?!.+\\\\)")) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }
    }
}
