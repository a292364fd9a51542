// Stand-in for BepInEx, the mod loader: plugins with their Logger and Config, a config file at
// BepInEx/config/<GUID>.cfg under the working folder (sections, keys, descriptions, values clamped
// to their acceptable range), a log source that writes to the console, and a chainloader that
// adds each plugin to a kept object once its hard dependencies are loaded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// BepInEx also offers a form that takes a minimum version of the dependency. This stub has
        /// only the flags form and checks no versions.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        static GameObject manager;
        static readonly List<string> Loaded = new List<string>();

        // Each plugin in the order given, skipped when a hard dependency hasn't loaded before it.
        public static void Start(params Type[] plugins)
        {
            // Only the types passed are loaded, and in that order. BepInEx finds plugins in its
            // plugins folder itself and sorts them by their dependencies before loading, so the
            // order of listing matters here but not there.
            if (!manager)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            foreach (Type type in plugins)
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                string missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !Loaded.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    log.LogError($"Could not load [{info.Name} {info.Version}] because it has a missing dependency: {missing}");
                    continue;
                }
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                manager.AddComponent(type);
                Loaded.Add(info.GUID);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        /// <summary>
        /// Writes straight to the console. BepInEx instead raises a log event, which its listeners,
        /// such as the console and the log file, receive.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key;
        internal ConfigDescription description;
        internal object boxedDefault;
        internal abstract object Boxed { get; }
        internal abstract void Read(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;
        internal override object Boxed => value;

        public T Value
        {
            get => value;
            set
            {
                Take(value);
                file.Save();
            }
        }

        // A value out of the acceptable range is clamped into it.
        internal void Take(T v) => value = description.AcceptableValues != null ? (T)description.AcceptableValues.Clamp(v) : v;

        internal override void Read(string text)
        {
            try { Take((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            path = configPath;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int at = line.IndexOf('=');
                    stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { file = this, section = section, key = key, description = configDescription, boxedDefault = defaultValue };
            entries.Add(entry);
            entry.Take(defaultValue);
            // A value saved in the file wins over the default.
            if (stored.TryGetValue((section, key), out string text)) entry.Read(text);
            Save();
            return entry;
        }

        internal static string Write(object value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture);
            return value is bool ? s.ToLowerInvariant() : s;
        }

        internal void Save()
        {
            var text = new StringBuilder($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            foreach (var section in entries.GroupBy(e => e.section))
            {
                text.Append($"\n[{section.Key}]\n");
                foreach (ConfigEntryBase e in section)
                {
                    text.Append($"\n## {e.description.Description}\n# Setting type: {e.boxedDefault.GetType().Name}\n# Default value: {Write(e.boxedDefault)}\n");
                    if (e.description.AcceptableValues != null) text.Append(e.description.AcceptableValues.Describe()).Append('\n');
                    text.Append($"{e.key} = {Write(e.Boxed)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
