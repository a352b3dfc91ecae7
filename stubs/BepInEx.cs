// Stand-in for BepInEx 5: BaseUnityPlugin with its Logger and a Config whose Bind reads and writes
// a real config file, the plug-in attributes and a console log source.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The stub ignores both arguments, while BepInEx keeps the dependency's GUID and flags and
        /// uses them to order plug-in loading.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>The folder the config files go to; the host sets it before creating a plug-in.</summary>
        public static string ConfigPath = "config";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        public T Value { get => _value; set { _value = value; _file.Save(); } }
    }

    /// <summary>An ini-style file: "[Section]" lines, "# description" lines and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<(string section, string key, string desc, Func<string> value)> _entries = new List<(string, string, string, Func<string>)>();
        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue(section + "/" + key, out var s))
                try { value = (T)Convert.ChangeType(s, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch (FormatException) { }
            var e = new ConfigEntry<T>(this, value);
            _entries.Add((section, key, description, () => Convert.ToString(e.Value, System.Globalization.CultureInfo.InvariantCulture)));
            Save();
            return e;
        }
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (var g in _entries.GroupBy(e => e.section))
            {
                lines.Add("[" + g.Key + "]");
                foreach (var e in g) { lines.Add("# " + e.desc); lines.Add(e.key + " = " + e.value()); lines.Add(""); }
            }
            File.WriteAllLines(_path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        /// <summary>Every line logged, for the host and the tests to read back.</summary>
        public static readonly List<string> Lines = new List<string>();
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Each message goes straight to the console and to Lines here; BepInEx instead passes it
        /// to its registered log listeners.
        /// </summary>
        void Log(string level, object o)
        {
            var line = $"[{level,-7}:{SourceName}] {o}";
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object o) => Log("Info", o);
        public void LogWarning(object o) => Log("Warning", o);
        public void LogError(object o) => Log("Error", o);
        public void LogDebug(object o) => Log("Debug", o);
    }
}
