// Stand-in for BepInEx's configuration: ConfigFile.Bind over a real .cfg file in BepInEx's layout, ConfigEntry<T>.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps a plug-in's settings in one .cfg file. The constructor reads Key = value lines into
    /// unclaimed values, stored by section and key. Each Bind takes its value when the text parses
    /// as the entry's type and otherwise keeps the default. Every Bind, and every Value change,
    /// rewrites the whole file, with sections and keys in ordinal order and any still unclaimed
    /// lines carried along. A value that fails to parse is dropped from the unclaimed lines, so the
    /// next save writes the default in its place.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet, by (section, key).
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        private readonly string _path;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            _path = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(_path))
                Read();
            else if (saveOnInit)
                Save();
        }

        // Binds an entry: its value comes from the file if there and parsable, else the default; then saves.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_entries)
            {
                var known = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (known != null)
                    return (ConfigEntry<T>)known;
                var entry = new ConfigEntry<T>(defaultValue) { File = this, Section = section, Key = key, Description = description };
                if (_orphans.TryGetValue((section, key), out string text) && _orphans.Remove((section, key))
                    && TryParse(typeof(T), text, out object value))
                    entry.Load((T)value);
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        // Rewrites the whole file: bound entries with their comments, plus unclaimed lines of the old file.
        public void Save()
        {
            lock (_entries)
            {
                var sb = new StringBuilder();
                sb.AppendLine(_owner == null ? "## Settings file" : $"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
                var rows = _entries.Select(e => (e.Section, e.Key, Entry: e, Text: ToText(e.BoxedValue)))
                    .Concat(_orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Entry: (ConfigEntryBase)null, Text: o.Value)));
                foreach (var section in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine("[" + section.Key + "]");
                    foreach (var row in section.OrderBy(r => r.Key, StringComparer.Ordinal))
                    {
                        var e = row.Entry;
                        sb.AppendLine();
                        if (!string.IsNullOrEmpty(e?.Description))
                            sb.AppendLine("## " + e.Description.Replace("\n", "\n## "));
                        if (e != null)
                            sb.AppendLine("# Setting type: " + e.SettingType.Name + "\n# Default value: " + ToText(e.DefaultValue));
                        if (e != null && e.SettingType.IsEnum)
                            sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                        sb.AppendLine(row.Key + " = " + row.Text);
                    }
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, sb.ToString().Replace("\r\n", "\n"));
            }
        }

        // Reads "[Section]" headers and "Key = value" lines; lines starting with '#' are comments.
        private void Read()
        {
            string section = "";
            foreach (string line in File.ReadAllLines(_path).Select(l => l.Trim()).Where(l => !l.StartsWith("#")))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0)
                    _orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // bool as true/false, numbers in invariant culture (floats round-trip), enums by name.
        internal static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        // Parses what ToText writes; enum names case-insensitive and only defined ones.
        internal static bool TryParse(Type type, string text, out object value)
        {
            try
            {
                value = type == typeof(string) ? text
                    : type == typeof(bool) ? bool.Parse(text)
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return !type.IsEnum || Enum.IsDefined(type, value);
            }
            catch (Exception)
            {
                value = null;
                return false;
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigFile File;
        internal string Section, Key, Description;
        public object DefaultValue { get; internal set; }
        public abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T defaultValue) => DefaultValue = _value = defaultValue;

        // Setting a different value saves the file; setting the same value does nothing.
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                File.Save();
            }
        }

        public override Type SettingType => typeof(T);
        internal override object BoxedValue => _value;

        // Takes the value read from the file without saving.
        internal void Load(T value) => _value = value;
    }
}
