// Stand-in for the BepInEx loader: the plugin attribute, BaseUnityPlugin with its Logger and
// Config, ConfigFile.Bind reading BepInEx/config/GUID.cfg, the log source, and the chainloader's
// one call that adds plugin components to a kept GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(meta.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }
        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Built from the working directory. BepInEx derives its config folder from its own install
        /// folder, whatever the current directory is.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Adds each plugin type of the assemblies to the kept manager object, which wakes it.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            if (!ManagerObject)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Plugins are added in the order reflection yields them, with no dependency sorting,
            // duplicate-GUID check or process filter. The BepInEx chainloader applies all of these
            // before it creates plugins.
            return assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (BaseUnityPlugin)ManagerObject.AddComponent(t)).ToList();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        public ManualLogSource(string name) { SourceName = name; }
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigDefinition def, T value, ConfigDescription desc) { Definition = def; Value = value; Description = desc; }
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Settings bound by plugins; values come from the file (`[Section]`, `Key = Value`) when it exists.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _file = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _file[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Bind never writes the file. In BepInEx, ConfigFile saves a new entry with its default
        /// and description back to disk while SaveOnConfigSet is on, as it is by default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.TryGetValue((section, key), out var known)) return (ConfigEntry<T>)known;
            T value = defaultValue;
            if (_file.TryGetValue((section, key), out var text))
                try { value = (T)Parse(text, typeof(T)); }
                catch (Exception) { }
            var e = new ConfigEntry<T>(new ConfigDefinition(section, key), value, new ConfigDescription(description));
            _entries[(section, key)] = e;
            return e;
        }

        static object Parse(string s, Type t)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(Vector3))
            {
                // Written as {"x":0.0,"y":-0.2,"z":0.36}.
                float F(string axis) => float.Parse(Regex.Match(s, "\"" + axis + "\"\\s*:\\s*([-0-9.eE+]+)").Groups[1].Value, CultureInfo.InvariantCulture);
                return new Vector3(F("x"), F("y"), F("z"));
            }
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
