// Stand-in for the BepInEx members TelleTo calls (plugin attribute and base class, config file,
// log source, chainloader's plugin list, paths) and for the two HarmonyX-only Harmony calls,
// which hand on to the real Lib.Harmony. Not the mod loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version);
        }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger { get; internal set; }
        public ConfigFile Config { get; internal set; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; } = "BepInEx";
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console and to BepInEx/LogOutput.log.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _source;
        internal static string LogFile;
        public ManualLogSource(string source) { _source = source; }

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{_source,10}] {data}";
            lock (typeof(ManualLogSource))
            {
                Console.WriteLine(line);
                if (LogFile != null) File.AppendAllText(LogFile, line + Environment.NewLine);
            }
        }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public T[] AcceptableValues { get; }
        public override string Describe() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key;
        public ConfigDescription Description;
        public abstract object Boxed { get; }
        public abstract object DefaultBoxed { get; }
        internal abstract void SetSerialized(string text);
        internal static string Serialize(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => v?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal T Default;
        public T Value { get => _value; set => _value = value; }
        public override object Boxed => _value;
        public override object DefaultBoxed => Default;
        internal override void SetSerialized(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }
    }

    /// <summary>A .cfg file: [Section] headers, "Key = value" lines, comments with #.</summary>
    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        private void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Default = defaultValue };
            entry.Value = defaultValue;
            if (_orphans.TryGetValue(section + "\n" + key, out string text))
            {
                entry.SetSerialized(text);
                _orphans.Remove(section + "\n" + key);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description))
                        foreach (string l in e.Description.Description.Split('\n')) sb.Append("## ").Append(l).Append('\n');
                    sb.Append("# Setting type: ").Append(e.Boxed?.GetType().Name ?? "String").Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultBoxed)).Append('\n');
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Serialize(e.Boxed)).Append("\n\n");
                }
            }
            foreach (var o in _orphans)
            {
                string[] sk = o.Key.Split('\n');
                sb.Append('[').Append(sk[0]).Append("]\n").Append(sk[1]).Append(" = ").Append(o.Value).Append("\n\n");
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>The two HarmonyX members the plugin calls, handed on to Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
