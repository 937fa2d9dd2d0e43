// Stand-in for BepInEx 5, the mod loader: only the members that the plugin calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string processName)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// The plugin's own config file: "key = value" lines under "[section]" headers. A key missing
    /// from the file is written under its section with its default and description.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string _path;

        public ConfigFile(string path) => _path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            string current = null;
            foreach (string line in lines.Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.Split('=')[0].Trim() == key)
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(line.Split('=', 2)[1].Trim(), typeof(T)) };
            }

            if (!lines.Contains("[" + section + "]")) lines.Add("[" + section + "]");
            int end = lines.IndexOf("[" + section + "]") + 1;
            while (end < lines.Count && !lines[end].TrimStart().StartsWith("[")) end++;
            lines.InsertRange(end, new[] { "", "## " + description, key + " = " + defaultValue });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes the plugin's log lines to the console, as the loader does.</summary>
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + _sourceName + "] " + data);

        public void LogError(object data) => Console.WriteLine("[Error  :" + _sourceName + "] " + data);
    }
}

namespace HarmonyLib
{
    /// <summary>The one member the loader's Harmony build has beyond Lib.Harmony.</summary>
    public static class LoaderHarmonyExtensions
    {
        /// <summary>Removes the patches of this instance's id only.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
