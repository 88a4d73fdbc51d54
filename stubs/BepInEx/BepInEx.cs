/*
 * Stand-in for the BepInEx loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
 * attributes, BaseUnityPlugin with its Logger and Config file, keyboard shortcuts, the console log
 * and the paths that the host sets.
 */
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
    public static class Paths { public static string PluginPath { get; set; } public static string ConfigPath { get; set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored in this stub, whereas BepInEx's attribute keeps it as a parsed
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The logger is named after the plug-in; the config file is &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        protected BaseUnityPlugin() { var info = GetType().GetCustomAttribute<BepInPlugin>(); Logger = new ManualLogSource(info.Name); Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg")); }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => System.Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>An INI-like file, read when it is made and written when an entry is bound or set.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Text)> _entries = new List<(string, string, string, Func<string>)>();
        public ConfigFile(string configPath)
        {
            _path = configPath; var section = "";
            if (File.Exists(_path)) foreach (var line in File.ReadAllLines(_path).Select(x => x.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('=')) _stored[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A stored text that doesn't parse leaves the default.
            var value = defaultValue; if (_stored.TryGetValue(section + "." + key, out var text)) try { value = ConfigEntry<T>.Parse(text); } catch (Exception) { }
            var entry = new ConfigEntry<T>(this, value);
            _entries.Add((section, key, description, () => ConfigEntry<T>.Format(entry.Value))); Save(); return entry;
        }
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // Only bound entries are written, so a stored key that no Bind asks for is lost on the
            // next save. BepInEx, unlike this stub, keeps such orphaned entries.
            File.WriteAllLines(_path, _entries.GroupBy(x => x.Section).SelectMany(g => new[] { "[" + g.Key + "]", "" }.Concat(g.SelectMany(x => new[] { "## " + x.Description, x.Key + " = " + x.Text(), "" }))));
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file; private T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        /// <summary>Setting a value writes the file.</summary>
        public T Value { get => _value; set { _value = value; _file.Save(); } }
        internal static T Parse(string text) => typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        internal static string Format(T value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
        /// <summary>
        /// This stub holds only a main key. A text with modifiers such as F1 + LeftShift makes
        /// Enum.Parse throw, and Bind then keeps the default, while BepInEx reads the modifiers and
        /// its IsDown also requires them held.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str) => new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), str.Trim()));
    }
}
