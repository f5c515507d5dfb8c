// Stand-in for the BepInEx mod loader: the plug-in attribute, base class, logger and config file.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected BepInEx.Logging.ManualLogSource Logger { get; }
        protected BepInEx.Configuration.ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata };
            Logger = new BepInEx.Logging.ManualLogSource(metadata.Name);
            Config = new BepInEx.Configuration.ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine($"[Info   :{sourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it here; in BepInEx it also raises SettingChanged and can save
        /// the file.
        /// </summary>
        public T Value { get; set; }
    }

    // A key the file lacks is appended with its description, under its section, so that a user can edit it.
    public class ConfigFile
    {
        private readonly string path;
        public ConfigFile(string path) { this.path = path; }

        /// <summary>
        /// Each call rereads the file and returns a new entry, unlike BepInEx, whose Bind returns
        /// the entry already bound for that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            string current = null;
            foreach (string line in lines)
            {
                string l = line.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) current = l.Substring(1, l.Length - 2);
                int eq = l.IndexOf('=');
                if (current != section || l.StartsWith("#") || eq < 0 || l.Substring(0, eq).Trim() != key) continue;
                string text = l.Substring(eq + 1).Trim();
                object value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return new ConfigEntry<T> { Value = (T)value };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string header = current == section ? "" : $"[{section}]\n";
            File.AppendAllText(path, $"{header}\n## {description}\n{key} = {Convert.ToString(defaultValue, CultureInfo.InvariantCulture)}\n");
            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}
