// A small working replacement for the members of the BepInEx mod loader that the plug-in calls,
// which no registry serves: the plug-in attribute, the base class that gives a plug-in its log and
// its settings file, the settings file itself and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The settings file is BepInEx/config/GUID.cfg under the current folder; the loader keeps
        /// it under the game's folder.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A settings file of [Section] headers, "# description" comments and "Key = value" lines, with
    /// values in the invariant culture.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _inFile = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> _bound =
            new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && line[0] != '#') _inFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The file's value for the section and key where it has one, else the default; the
        /// file is then written anew with every setting bound so far.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_inFile.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _bound.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));

            var lines = new List<string>();
            foreach (var group in _bound.GroupBy(b => b.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var b in group) lines.AddRange(new[] { "", "# " + b.Description, b.Key + " = " + b.Value() });
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllLines(_path, lines);
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message as one line to the console, with its level and source.</summary>
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name) => _name = name;

        public void LogInfo(object data) => Console.WriteLine("[Info] " + _name + ": " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning] " + _name + ": " + data);
    }
}
