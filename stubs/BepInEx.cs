// Stand-in for BepInEx 5: the plug-in attribute and base class, its logger and its config file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public readonly string GUID, Name;
        /// <summary>
        /// The version is discarded here, while BepInEx's attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string sourceName) => name = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain field: setting Value here neither clamps it to the acceptable range nor saves
        /// the file. In BepInEx, the Value setter clamps the value and raises SettingChanged.
        /// </summary>
        public T Value;
    }

    /// <summary>Settings in a file a user edits: a value written there wins over the default.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> written = new();
        private readonly List<(string Section, string Text)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                var pair = line.Split('=', 2);
                if (line.StartsWith("[")) section = line.Trim('[', ']', ' ');
                else if (pair.Length == 2 && !line.StartsWith("#")) written[section + "." + pair[0].Trim()] = pair[1].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = written.TryGetValue(section + "." + key, out var text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            bound.Add((section, $"## {description.Description}\n{key} = {Convert.ToString(value, CultureInfo.InvariantCulture)}\n\n"));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Concat(bound.GroupBy(e => e.Section).Select(g => $"[{g.Key}]\n\n" + string.Concat(g.Select(e => e.Text)))));
            return new ConfigEntry<T> { Value = value };
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's PatchAll(Type), which BepInEx ships and Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
