// Stand-in for BepInEx: the plug-in base class and attributes, the chainloader with a stand-in-only
// call that loads a plug-in type, log sources that print, and .cfg files that are read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// This stub drops the version argument; BepInEx keeps it on the attribute as Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// This stub stores neither argument, so nothing here orders or checks dependencies;
        /// BepInEx keeps the GUID and flags and uses them to order loading and to skip plug-ins
        /// that lack a hard dependency.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public string Location { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// This stub puts the folder under the working directory; BepInEx puts it under its own
        /// install folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: loads a plug-in as the chainloader does, its PluginInfo first, then the
        // component on the manager object.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Location = pluginType.Assembly.Location };
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogError(object data) => Console.WriteLine($"[Error: {SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public override string ToString() => MainKey.ToString();
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;
        protected void OnSettingChanged() { SettingChanged?.Invoke(this, EventArgs.Empty); ConfigFile.Save(); }

        internal string Serialize() => BoxedValue is IFormattable value
            ? value.ToString(null, CultureInfo.InvariantCulture) : BoxedValue.ToString();

        internal static object Deserialize(string text, Type type) =>
            type == typeof(KeyboardShortcut) ? new KeyboardShortcut(Enum.Parse<KeyCode>(text))
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) { return; }
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal ConfigEntry(T value) { this.value = value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> fromFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }

        /// <summary>
        /// This stub ignores saveOnInit, so nothing is written until the first Bind; BepInEx writes
        /// a missing file at once when it is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) { return; }
            string section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(line => line.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; }
                else if (!line.StartsWith('#') && line.Contains('='))
                {
                    var parts = line.Split('=', 2);
                    fromFile[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        // A value already in the file wins over the default; the file is written either way.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = fromFile.TryGetValue((section, key), out var text)
                ? (T)ConfigEntryBase.Deserialize(text, typeof(T)) : defaultValue;
            var entry = new ConfigEntry<T>(value)
            {
                ConfigFile = this, Definition = new ConfigDefinition(section, key), Description = description
            };
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new System.Text.StringBuilder();
            foreach (var group in entries.GroupBy(entry => entry.Definition.Section))
            {
                text.Append($"[{group.Key}]\n\n");
                foreach (var entry in group)
                {
                    text.Append($"## {entry.Description}\n{entry.Definition.Key} = {entry.Serialize()}\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
