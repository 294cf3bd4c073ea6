// Stand-in for BepInEx: plug-in base class, attributes, paths, the Chainloader and config files;
// just what PvpOverhaul and the host call, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are dropped, so nothing here orders plug-ins by dependency; BepInEx keeps
        /// them and loads a plug-in after those it depends on.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        public static string ProcessName { get; } = Process.GetCurrentProcess().ProcessName;
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host: creates every [BepInPlugin] of the given assemblies, in the order given, each on its GameObject.
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || PluginInfos.ContainsKey(metadata.GUID))
                        continue;

                    var info = new PluginInfo();
                    PluginInfos[metadata.GUID] = info;
                    // Each plug-in gets a GameObject of its own, in assembly and type order;
                    // BepInEx adds all plug-ins to one manager GameObject, in dependency order.
                    info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, with no SettingChanged event and no save; in BepInEx
        /// a set raises SettingChanged and by default rewrites the file.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private class Setting
        {
            public string Section;
            public string Key;
            public string Description;
            public Func<string> Read;
            public Action<string> Write;
            public object Entry;
        }

        private readonly List<Setting> m_settings = new List<Setting>();
        private Dictionary<string, string> m_stored;

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            m_stored = ReadFile();
        }

        public string ConfigFilePath { get; }

        // Takes the value already in the file, else the default; writes the file.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Setting existing = m_settings.FirstOrDefault(s => s.Section == section && s.Key == key);
            if (existing != null)
                return (ConfigEntry<T>)existing.Entry;

            var entry = new ConfigEntry<T> { Value = defaultValue };
            var setting = new Setting
            {
                Section = section,
                Key = key,
                Description = description,
                Entry = entry,
                Read = () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture),
                Write = text => entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
            };
            m_settings.Add(setting);

            if (m_stored.TryGetValue(section + "\n" + key, out string stored))
                setting.Write(stored);

            Save();
            return entry;
        }

        // Re-reads the file into every bound entry.
        public void Reload()
        {
            m_stored = ReadFile();
            foreach (Setting setting in m_settings)
            {
                if (m_stored.TryGetValue(setting.Section + "\n" + setting.Key, out string text))
                    setting.Write(text);
            }
        }

        private Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
                return values;

            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    values[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }

            return values;
        }

        /// <summary>
        /// Only bound settings are written, so keys in the file that nothing has bound yet are
        /// dropped from it; BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        private void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, Setting> section in m_settings.GroupBy(s => s.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (Setting setting in section)
                    text.Append("## ").Append(setting.Description).Append('\n').Append(setting.Key).Append(" = ").Append(setting.Read()).Append("\n\n");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
