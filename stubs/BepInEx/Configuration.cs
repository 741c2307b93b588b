// Stand-in for the plugin loader's config (BepInEx.Configuration): a real text file of
// "[Section]" headers and "Key = Value" lines in the invariant culture. Saving keeps the keys the
// file holds that nothing binds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string Section, string Key), string> orphaned = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Load();
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// A missing entry throws InvalidOperationException from First in this stub, where BepInEx
        /// throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries.First(entry => entry.Section == section && entry.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a bound key again with another type adds a second entry with the default in
            // this stub; BepInEx throws ArgumentException.
            ConfigEntry<T> entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(bound => bound.Section == section && bound.Key == key);
            if (entry != null)
                return entry;
            orphaned.Remove((section, key), out string saved);
            entry = new ConfigEntry<T>(this, section, key, defaultValue, saved, configDescription);
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Load()
        {
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#", StringComparison.Ordinal) && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    orphaned[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Writes only optional ## descriptions and Key = Value lines; BepInEx also writes a header
        /// and setting type, default and acceptable-value comments.
        /// </summary>
        public void Save()
        {
            var lines = entries.Select(entry => (entry.Section, entry.Key, Value: entry.GetSerializedValue(), entry.Description?.Description))
                .Concat(orphaned.Select(pair => (pair.Key.Section, pair.Key.Key, Value: pair.Value, Description: (string)null)));
            using var writer = new StringWriter(CultureInfo.InvariantCulture);
            foreach (var section in lines.GroupBy(line => line.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section.Key + "]");
                writer.WriteLine();
                foreach (var line in section.OrderBy(line => line.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(line.Description))
                        writer.WriteLine("## " + line.Description.Replace('\n', ' '));
                    writer.WriteLine(line.Key + " = " + line.Value);
                    writer.WriteLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;

        public ConfigDescription Description { get; protected set; }
        internal abstract string GetSerializedValue();

        /// <summary>
        /// Sets the entry from its text form, as the config file or a configuration manager gives
        /// it; text that does not parse is ignored.
        /// </summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        /// <summary>
        /// Takes the saved text when it parses, else the default, by the same rule as Value.
        /// </summary>
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string saved, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.defaultValue = defaultValue;
            value = Accept(saved != null && TryParse(saved, out T parsed) ? parsed : defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// A new value is clamped into an acceptable range, or falls back to the default when an
        /// acceptable list does not hold it; a change is saved and raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                T accepted = Accept(value);
                if (EqualityComparer<T>.Default.Equals(accepted, this.value))
                    return;
                this.value = accepted;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Accept(T candidate)
        {
            AcceptableValueBase acceptable = Description?.AcceptableValues;
            if (acceptable == null)
                return candidate;
            object clamped = acceptable.Clamp(candidate);
            // A value that a list does not hold falls back to the default in this stub; BepInEx's
            // AcceptableValueList clamps it to the list's first value.
            return acceptable.IsValid(clamped) ? (T)clamped : defaultValue;
        }

        internal override string GetSerializedValue()
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public override void SetSerializedValue(string text)
        {
            // Text that does not parse is dropped silently in this stub; BepInEx logs a warning.
            if (TryParse(text, out T parsed))
                Value = parsed;
        }

        private static bool TryParse(string text, out T parsed)
        {
            try
            {
                // Convert.ChangeType cannot make enums, so an enum entry never parses from text in
                // this stub, unlike with BepInEx's converter.
                parsed = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException || exception is InvalidCastException)
            {
                parsed = default;
                return false;
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => value;
        public override bool IsValid(object value) => value is T candidate && AcceptableValues.Contains(candidate);
    }
}
