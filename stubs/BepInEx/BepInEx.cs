/* Stand-in for the BepInEx plug-in loader: plug-in attributes, BaseUnityPlugin with its Config,
 * Logger and Info, a config file of sections and "Key = value" lines under
 * BepInEx/config/<GUID>.cfg (defaults written when absent), a log source printing to the console,
 * and a Chainloader that loads plug-in types in order onto one GameObject. */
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
    /// <summary>A plug-in's identity.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    /// <summary>A plug-in this one needs (hard) or uses when present (soft).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>A loaded plug-in.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    /// <summary>Where BepInEx keeps its files; the root is the current folder unless set.</summary>
    public static class Paths
    {
        public static string BepInExRootPath = "BepInEx";
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    /// <summary>Base of plug-ins: its info, config file and log source are ready before Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        internal static PluginInfo Loading;
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = Loading ?? new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-ins in the order given, each as a component of one kept GameObject.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Load(params Type[] plugins)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (Type t in plugins)
            {
                var info = new PluginInfo { Metadata = t.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                BaseUnityPlugin.Loading = info;
                try { info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(t); }
                finally { BaseUnityPlugin.Loading = null; }
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints a source's messages to the console with their level.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) => SourceName = name;
        void Log(string level, object msg) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {msg}");
        public void LogInfo(object msg) => Log("Info", msg);
        public void LogWarning(object msg) => Log("Warning", msg);
        public void LogError(object msg) => Log("Error", msg);
    }
}

namespace BepInEx.Configuration
{
    /// <summary>One setting; writing its value saves the file.</summary>
    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }
        public T Value { get => _value; set { _value = value; _file.Save(); } }
        internal string Text => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    /// <summary>A plug-in's settings file: [Section] headers and "Key = value" lines.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<(string section, string key, string description, Func<string> text)> _entries = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>The setting's value from the file, or the default, which is then written.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (_read.TryGetValue(section + "." + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, value);
            _entries.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var w = new StringWriter();
            foreach (var group in _entries.GroupBy(e => e.section))
            {
                w.WriteLine($"[{group.Key}]");
                w.WriteLine();
                foreach (var e in group) w.WriteLine($"## {e.description}\n{e.key} = {e.text()}\n");
            }
            File.WriteAllText(_path, w.ToString());
        }
    }
}
