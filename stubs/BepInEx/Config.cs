// Stand-in for the mod loader's config file: "[Section]" lines, "## description" comments and
// "Key = Value" entries. Bind reads what the user wrote, else the default, and writes the file
// again with every bound entry, as does setting an entry's Value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> written = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = Path.GetFullPath(path);
            if (!File.Exists(this.path))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(this.path).Select(l => l.Trim()))
            {
                int separator = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && separator > 0)
                    written[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (written.TryGetValue(section + "\n" + key, out string text))
                entry.Read(text);
            // Binding the same section and key twice adds a second entry here, so Save writes the
            // key twice; BepInEx hands back the entry already bound for that definition.
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var file = new StringBuilder();
            // Only bound entries are written, so keys read from the file but never bound are lost
            // on the next save; BepInEx keeps them as orphaned entries and writes them back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                file.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                    file.AppendLine("## " + entry.Description).AppendLine($"{entry.Key} = {entry.Text}").AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal override string Text =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>A value that does not parse as T leaves the default.</summary>
        internal void Read(string text)
        {
            try
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
            }
        }
    }
}
