// Stand-in for the mod loader (MelonLoader 0.7): the mod base class with its logger and Harmony
// instance, the MelonInfo attribute it finds a mod by, and preferences read from
// UserData/MelonPreferences.cfg ("[Category]" then "Key = value" lines).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped here, while MelonLoader's attribute keeps them as
        /// properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _log;
        private HarmonyLib.Harmony _harmony;
        private string Name => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name;
        public MelonLogger.Instance LoggerInstance => _log ??= new MelonLogger.Instance(Name);
        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }

        /// <summary>Loads a mod the way the loader does: by its assembly's MelonInfo, then OnInitializeMelon.</summary>
        public static MelonMod Load(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException(asm.GetName().Name + " has no MelonInfo.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class MelonLogger
    {
        /// <summary>Prints "[mod name] message" to standard output; warnings and errors are marked.</summary>
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// These methods write only to standard output, without the timestamp, colour and log
            /// file that MelonLoader's logger adds.
            /// </summary>
            public void Msg(string s) => Console.WriteLine($"[{_name}] {s}");
            public void Warning(string s) => Console.WriteLine($"[{_name}] WARNING: {s}");
            public void Error(string s) => Console.WriteLine($"[{_name}] ERROR: {s}");
        }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();
        public static MelonPreferences_Category CreateCategory(string id, string title)
            => Categories.TryGetValue(id, out var c) ? c : Categories[id] = new MelonPreferences_Category(id);
        public static MelonPreferences_Category GetCategory(string id) => Categories.TryGetValue(id, out var c) ? c : null;

        /// <summary>The value the cfg file gives for category/key, or null.</summary>
        internal static string Read(string category, string key)
        {
            var path = Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (!File.Exists(path)) return null;
            string section = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (section == category && line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == key)
                    return line.Substring(line.IndexOf('=') + 1).Trim().Trim('"');
            }
            return null;
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string _id;
        internal MelonPreferences_Category(string id) { _id = id; }
        public MelonPreferences_Entry<T> CreateEntry<T>(string key, T defaultValue, string displayName, string description)
        {
            // The cfg file is read again for each new entry and is never written, and the display
            // name and description are ignored. Unlike MelonLoader, a key that is missing from the
            // file is not saved with its default.
            var text = MelonPreferences.Read(_id, key);
            T value = defaultValue;
            if (text != null) { try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); } catch { } }
            return new MelonPreferences_Entry<T> { Value = value };
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
