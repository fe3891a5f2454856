// Stand-in for BepInEx, the plugin loader of the game, which can't be had here: only the members
// that the plugin calls. The config lives in memory and the log writes to the console.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public Configuration.ConfigFile Config { get; } = new Configuration.ConfigFile();
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value) { Value = value; }
        public T Value { get; set; }
    }

    /// <summary>One entry per section and key; a second Bind of the same pair returns the first entry.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> _entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!_entries.TryGetValue((section, key), out object entry))
                _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Console.WriteLine($"[Info] {SourceName}: {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning] {SourceName}: {data}");
    }
}
