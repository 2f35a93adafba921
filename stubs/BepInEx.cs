// Stand-in for the mod loader BepInEx: only the members that the plug-in and the start use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => Name = name;

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public Configuration.ConfigFile Config { get; } = new();
        public ManualLogSource Logger { get; }
    }

    public sealed class ManualLogSource
    {
        private readonly string name;

        public ManualLogSource(string name) => this.name = name;

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + name + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + name + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new();

        /// <summary>Gives the entry already bound under section and key, or a new one holding the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue((section, key), out object entry))
                entries[(section, key)] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public readonly struct KeyboardShortcut
    {
        private readonly KeyCode mainKey;
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            this.mainKey = mainKey;
            this.modifiers = modifiers;
        }

        /// <summary>True only on the frame in which the main key goes down while every modifier is held.</summary>
        public bool IsDown() => Input.GetKeyDown(mainKey) && modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", modifiers.Append(mainKey));
    }
}
