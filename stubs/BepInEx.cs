// Stand-in for BepInEx (plugin base, config files, logging, the chainloader) and for the one HarmonyX
// member, UnpatchSelf, that Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib { public static class HarmonyXExtensions { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); } }

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name); Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loads a plugin assembly as BepInEx does and adds each [BepInPlugin] class to one object kept across scenes.</summary>
        public static GameObject Start(string gameRoot, string pluginPath)
        {
            Paths.GameRootPath = gameRoot; Directory.CreateDirectory(Paths.ConfigPath);
            var log = new ManualLogSource("BepInEx"); var manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(manager);
            // Only the one given assembly is loaded, and its plugin classes are added in the order
            // reflection lists them; BepInEx scans its plugins folder and orders plugins by their
            // declared dependencies.
            foreach (var type in Assembly.LoadFrom(pluginPath).GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var info = type.GetCustomAttribute<BepInPlugin>(); log.LogInfo("Loading [" + info.Name + " " + info.Version + "]"); manager.AddComponent(type);
            }
            return manager;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of [Section] blocks and "Key = value" lines, read once and written on each change.</summary>
    public sealed class ConfigFile
    {
        readonly string path; readonly Dictionary<string, string> read = new Dictionary<string, string>(); readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public ConfigFile(string path)
        {
            this.path = path; string section = "";
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#'))
                    if (line[0] == '[') section = line.Trim('[', ']'); else if (line.IndexOf('=') is int at && at > 0) read[section + "." + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (read.TryGetValue(section + "." + key, out string text))
                try { entry.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { }
            // Binding a section and key already bound adds a second entry here, which Save then
            // writes twice; BepInEx returns the entry bound before.
            entries.Add(entry); Save(); return entry;
        }
        internal void Save() => File.WriteAllLines(path, entries.GroupBy(e => e.Section).SelectMany(g => new[] { "[" + g.Key + "]", "" }.Concat(g.SelectMany(e => new[] { "## " + e.Description, e.Key + " = " + e.Text, "" }))));
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; } public string Key { get; protected set; } public string Description { get; protected set; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file; internal T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) { this.file = file; Section = section; Key = key; value = defaultValue; Description = description; }
        public T Value { get => value; set { this.value = value; file.Save(); } }
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console and to BepInEx/LogOutput.txt.</summary>
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);
        void Log(string level, object data)
        {
            string line = "[" + level + ":" + source.PadLeft(10) + "] " + data;
            Console.WriteLine(line); File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.txt"), line + Environment.NewLine);
        }
    }
}
