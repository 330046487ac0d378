// Mod-loader stand-in: the BepInEx parts that the plug-in uses, and its two HarmonyX calls over Lib.Harmony.
using static System.Globalization.CultureInfo;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute { public string GUID = GUID, Name = Name; }

    public class BepInProcess(string ProcessName) : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    }

    public static class Paths { public static string ConfigPath => Path.GetFullPath("BepInEx/config"); }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public readonly ConfigFile Config;
        protected readonly ManualLogSource Logger;

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }

    public static class HarmonyExtensions
    {
        extension(Harmony harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                var created = new Harmony(harmonyInstanceId);
                created.PatchAll(assembly);
                return created;
            }

            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile(string path)
    {
        private readonly Dictionary<string, object> _entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A key bound again gives the same entry; a missing key is written with its default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.TryGetValue(section + key, out object bound)) return (ConfigEntry<T>)bound;
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
            int start = lines.IndexOf("[" + section + "]");
            string text = lines.Skip(start + 1).TakeWhile(line => start >= 0 && !line.StartsWith("["))
                .Select(line => line.Split('=', 2)).LastOrDefault(pair => pair.Length == 2 && pair[0].Trim() == key)?[1].Trim();
            if (text == null)
            {
                if (start < 0) lines.Add("[" + section + "]");
                string written = Convert.ToString(defaultValue, InvariantCulture).Replace("\\", "\\\\").Replace("\n", "\\n");
                // Only the missing key line is written, with no description, type or default-value
                // notes, whereas BepInEx saves the whole file with commented descriptions.
                lines.Insert(start < 0 ? lines.Count : start + 1, key + " = " + written);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
            object value = text == null ? defaultValue : Convert.ChangeType(Regex.Unescape(text), typeof(T), InvariantCulture);
            var entry = new ConfigEntry<T> { Value = (T)(configDescription.AcceptableValues?.Clamp(value) ?? value) };
            return (ConfigEntry<T>)(_entries[section + key] = entry);
        }
    }

    /// <summary>
    /// Value is a bare field here, so setting it neither clamps it, raises SettingChanged nor saves
    /// the file, unlike BepInEx, whose Value setter does all three.
    /// </summary>
    public class ConfigEntry<T> { public T Value; }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public AcceptableValueBase AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine("[Info   :" + sourceName + "] " + data);
        public void LogDebug(object data) => Console.WriteLine("[Debug  :" + sourceName + "] " + data);
    }
}
