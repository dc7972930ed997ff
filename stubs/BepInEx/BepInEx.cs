// Stand-in for the mod loader (plug-in attributes, BaseUnityPlugin, config, logging, chain loader):
// not the loader. Config lives in memory; log lines go to the console and stay on their source.
// UnpatchSelf is the loader's Harmony flavour's call, on the real Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Metadata.Name);
            Config = new ConfigFile();
        }

        public BepInPlugin Metadata { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Adds each [BepInPlugin] type of the assembly to a new GameObject, which runs its Awake.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly) =>
            assembly.GetTypes().Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID).AddComponent(type)).ToList();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), object> m_entries = new Dictionary<(string, string), object>();
        public int Count => m_entries.Count;

        /// <summary>The entry for section and key, made holding the default the first time.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!m_entries.TryGetValue((section, key), out object entry))
                m_entries[(section, key)] = entry = new ConfigEntry<T>(section, key, defaultValue, description);
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            Section = section;
            Key = key;
            Value = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public List<string> Lines { get; } = new List<string>();

        public void LogInfo(object data)
        {
            Lines.Add(data?.ToString());
            Console.WriteLine($"[Info   :{SourceName}] {data}");
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
