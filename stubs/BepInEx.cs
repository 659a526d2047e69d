// Stand-in for BepInEx 5, the plugin loader (BepInEx, BepInEx.Configuration, BepInEx.Logging), and for the one
// HarmonyX call that Lib.Harmony lacks. Not BepInEx: logs go to standard output, and settings are read from and
// written to BepInEx/config/<plugin GUID>.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    /// <summary>BepInEx's folders, under the working directory; each is made when missing.</summary>
    public static class Paths
    {
        public static string BepInExRootPath => Made(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        public static string ConfigPath => Made(Path.Combine(BepInExRootPath, "config"));
        public static string CachePath => Made(Path.Combine(BepInExRootPath, "cache"));

        static string Made(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + sourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>A settings file: "[Section]" lines, then "Key = value" lines, each under a "## description" line.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string section, string key), string> written = new Dictionary<(string, string), string>();
        readonly Dictionary<string, string> sections = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = null;
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Split('=', 2) is [string key, string value]) written[(section, key.Trim())] = value.Trim();
                }
        }

        /// <summary>The value a user wrote in the file, else the default; the file is written again with every bound setting.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = written.TryGetValue((section, key), out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            text = Convert.ToString(value, CultureInfo.InvariantCulture);
            sections[section] = sections.GetValueOrDefault(section) + "## " + description + "\n" + key + " = " + (value is bool ? text.ToLowerInvariant() : text) + "\n\n";
            File.WriteAllText(path, string.Concat(sections.Select(s => "[" + s.Key + "]\n\n" + s.Value)));
            return new ConfigEntry<T> { Value = value };
        }
    }
}
