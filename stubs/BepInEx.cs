// Stand-in for the BepInEx plug-in loader (not served): the plug-in attribute, the plug-in base
// class with its logger, and the config file at BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The version argument is dropped here, whereas BepInEx keeps it on the attribute's
        /// Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public class PluginLog
    {
        private readonly string source;

        public PluginLog(string source)
        {
            this.source = source;
        }

        public void LogInfo(object message)
        {
            Console.WriteLine($"[Info: {source}] {message}");
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected PluginLog Logger { get; }
        protected Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new PluginLog(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value is read-only in this stub, unlike BepInEx, where a config entry's value can be set
        /// at run time.
        /// </summary>
        public T Value { get; }

        internal ConfigEntry(T value)
        {
            Value = value;
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        // The values the file held when it was opened, by section and key.
        private readonly Dictionary<(string, string), string> saved;
        // Bound entries by section, then key, in the order they were bound.
        private readonly Dictionary<string, Dictionary<string, (object Value, string Description)>> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            saved = Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var text = saved.GetValueOrDefault((section, key));
            var value = text == null
                ? defaultValue
                : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            if (!bound.ContainsKey(section))
            {
                bound[section] = new();
            }
            bound[section][key] = (value, description);
            Write();
            return new ConfigEntry<T>(value);
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(path))
            {
                return values;
            }
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var parts = line.Split('=', 2);
                    values[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
            return values;
        }

        private void Write()
        {
            var lines = new List<string>();
            foreach (var (section, entries) in bound)
            {
                lines.Add($"[{section}]");
                foreach (var (key, entry) in entries)
                {
                    // Only the description is written as a comment; BepInEx also writes the
                    // setting's type and default value.
                    lines.Add("# " + entry.Description);
                    lines.Add(key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
        }
    }
}
