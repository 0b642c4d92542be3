// Stand-in for BepInEx, the plug-in loader: not the real one. It holds only what the plug-in, the
// example and the tests call: the plug-in attributes, the config file and the loader's start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            string guid = GetType().GetCustomAttribute<BepInPlugin>().GUID;
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", guid + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

    namespace Bootstrap
    {
        public static class Chainloader
        {
            /// <summary>
            /// As BepInEx does at the game's start: each [BepInPlugin] class of the assembly is added to one
            /// GameObject, so that its Awake runs.
            /// </summary>
            public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
            {
                GameObject manager = new GameObject("BepInEx_Manager");
                return assembly.GetTypes()
                    .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    .Select(type => (BaseUnityPlugin)manager.AddComponent(type))
                    .ToList();
            }
        }
    }

    namespace Configuration
    {
        /// <summary>
        /// Entries are stored as "key = value" under "[section]", each after its description as a comment.
        /// </summary>
        public class ConfigFile
        {
            private readonly string path;
            private readonly Dictionary<(string, string), string> storedValues = new Dictionary<(string, string), string>();
            private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

            public ConfigFile(string path)
            {
                this.path = path;
                if (!File.Exists(path))
                {
                    return;
                }

                string section = "";
                foreach (string line in File.ReadAllLines(path).Select(line => line.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                    }
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int separator = line.IndexOf('=');
                        storedValues[(section, line.Substring(0, separator).Trim())] = line.Substring(separator + 1).Trim();
                    }
                }
            }

            /// <summary>
            /// Binding the same key again returns the same entry.
            /// </summary>
            public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            {
                if (entries.TryGetValue((section, key), out object bound))
                {
                    return (ConfigEntry<T>)bound;
                }

                ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
                if (storedValues.TryGetValue((section, key), out string text))
                {
                    // Only KeyboardShortcut entries are bound here.
                    entry.Value = (T)(object)new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text));
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, $"[{section}]\n# {description}\n{key} = {defaultValue}\n\n");
                }

                entries[(section, key)] = entry;
                return entry;
            }
        }

        public class ConfigEntry<T>
        {
            public T Value { get; set; }
        }

        public struct KeyboardShortcut
        {
            public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

            public KeyCode MainKey { get; }

            public override string ToString() => MainKey.ToString();
        }
    }
}
