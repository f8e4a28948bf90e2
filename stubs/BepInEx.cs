// Stand-in for BepInEx, the mod loader that hosts the plug-in (not rebuilt): the plug-in
// attributes, BaseUnityPlugin with its Info, Logger and .cfg file, the config file itself,
// the log, the main-thread synchronizer and the chainloader's part that starts a plug-in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// Both arguments are discarded, whereas BepInEx keeps them on the attribute as
        /// DependencyGUID and Flags, so a plug-in's dependencies cannot be read back from this
        /// stub.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        // Definido pelo host: a pasta BepInEx/config do jogo.
        public static string ConfigPath { get; set; }
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThreadSynchronizer();

        // Enfileira a chamada para o próximo passo do laço principal.
        private sealed class MainThreadSynchronizer : ISynchronizeInvoke
        {
            public bool InvokeRequired => true;

            /// <summary>
            /// BeginInvoke returns null and EndInvoke returns null without waiting, so a caller can
            /// neither wait for the queued delegate nor get its result, unlike BepInEx, whose
            /// BeginInvoke gives an IAsyncResult that EndInvoke waits on.
            /// </summary>
            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                MainLoop.Post(() => method.DynamicInvoke(args));
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;

            public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Cada classe BepInPlugin do assembly vai para um GameObject, que chama o seu Awake.
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                var plugin = (BaseUnityPlugin)new GameObject(metadata.GUID).AddComponent(type);
                PluginInfos[metadata.GUID] = plugin.Info;
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            // This setter saves on every set, even to the same value, and neither clamps nor
            // raises SettingChanged, whereas BepInEx ignores an unchanged value and fires
            // SettingChanged before saving.
            set
            {
                _value = value;
                if (ConfigFile?.SaveOnConfigSet == true)
                    ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            // Convert.ChangeType lets a string from the file be parsed here, while BepInEx's
            // BoxedValue only casts and file text goes through its TomlTypeConverter instead.
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Reload();
        }

        // Uma seção e chave já ligadas devolvem a mesma entrada; senão vale o que o arquivo traz.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase bound = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null)
                return (ConfigEntry<T>)bound;

            // Ainda sem ConfigFile: os valores iniciais não gravam o arquivo.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Value = defaultValue };
            if (_fileValues.TryGetValue((section, key), out string text))
                entry.BoxedValue = text;
            entry.ConfigFile = this;
            _entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so values read from the file with no matching Bind are
        /// lost, whereas BepInEx writes such orphaned entries back.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                        sb.AppendLine("## " + entry.Description.Description);
                    string value = entry.BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture);
                    sb.AppendLine($"{entry.Key} = {value}").AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Relê `[Seção]` e `Chave = valor` e aplica nas entradas ligadas.
        public void Reload()
        {
            _fileValues.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Split('=', 2) is { Length: 2 } pair)
                    _fileValues[(section, pair[0].Trim())] = pair[1].Trim();
            }

            foreach (ConfigEntryBase entry in _entries)
                if (_fileValues.TryGetValue((entry.Section, entry.Key), out string text))
                    entry.BoxedValue = text;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
