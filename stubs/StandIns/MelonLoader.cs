/*
 * Stand-in for MelonLoader: the mod base class and attribute, the console logger, coroutines,
 * preferences kept as TOML in UserData/MelonPreferences.cfg under the working directory, and the
 * loader's own part (ModLoader) that creates a mod from its assembly, applies its Harmony patches,
 * calls its lifecycle methods and runs frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Tomlet;
using Tomlet.Models;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnPreferencesLoaded() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string message) => Console.WriteLine(message);
        public static void Warning(string message) => Console.WriteLine("[Warning] " + message);
        public static void Error(string message) => Console.WriteLine("[Error] " + message);
    }

    public static class MelonCoroutines
    {
        private static readonly List<(IEnumerator Routine, int Frame, float Time)> Waiting = new List<(IEnumerator, int, float)>();

        /// <summary>Runs the routine at once up to its first yield.</summary>
        public static object Start(IEnumerator routine)
        {
            Step(routine);
            return routine;
        }

        private static void Step(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            float resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : 0f;
            Waiting.Add((routine, Time.frameCount, resumeAt));
        }

        /// <summary>Resumes, once a frame, every routine whose frame has passed and whose wait is over.</summary>
        internal static void Process()
        {
            var due = Waiting.Where(w => w.Frame < Time.frameCount && Time.time >= w.Time).ToList();
            Waiting.RemoveAll(due.Contains);
            foreach (var w in due) Step(w.Routine);
        }
    }

    public static class MelonPreferences
    {
        internal static readonly string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        internal static TomlDocument ReadFile() => File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();

        /// <summary>Reads the file again; every entry saved in it takes the saved value.</summary>
        internal static void Load()
        {
            var file = ReadFile();
            foreach (var category in Categories) category.LoadFrom(file);
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string _identifier;
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) => _identifier = identifier;

        /// <summary>The value saved under the identifier, when there is one, wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description = null)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            _entries.Add(entry);
            LoadFrom(MelonPreferences.ReadFile(), entry);
            return entry;
        }

        /// <summary>Gives the entries named, or all of them, the values saved in the file.</summary>
        internal void LoadFrom(TomlDocument file, params MelonPreferences_Entry[] entries)
        {
            if (!file.TryGetValue(_identifier, out var value) || value is not TomlTable table) return;
            foreach (var entry in entries.Length > 0 ? entries : _entries.ToArray())
            {
                if (table.TryGetValue(entry.Identifier, out var saved)) entry.Load(saved);
            }
        }

        /// <summary>Writes this category's table into the file, keeping the file's other tables.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            var file = MelonPreferences.ReadFile();
            var table = new TomlTable();
            foreach (var entry in _entries) table.Entries[entry.Identifier] = entry.Save();
            file.Entries[_identifier] = table;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, file.SerializedValue);
            if (printmsg) MelonLogger.Msg("Saved preferences category " + _identifier);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

        internal string Identifier { get; }
        internal abstract void Load(TomlValue saved);
        internal abstract TomlValue Save();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;

        public T Value { get; set; }

        internal override void Load(TomlValue saved) => Value = TomletMain.To<T>(saved);
        internal override TomlValue Save() => TomletMain.ValueFrom(Value);
    }

    /// <summary>
    /// The loader's part: what MelonLoader does with a mod's assembly, and the frames that the game
    /// runs through it.
    /// </summary>
    internal static class ModLoader
    {
        private static readonly List<MelonMod> Mods = new List<MelonMod>();
        private static double _seconds;

        /// <summary>Creates the mod that the assembly's MelonInfo names, patches the assembly and initialises the mod.</summary>
        internal static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                MelonLogger.Error(assembly.GetName().Name + " has no MelonInfo attribute and is not a mod.");
                return null;
            }
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            new HarmonyLib.Harmony(info.Name).PatchAll(assembly);
            Mods.Add(mod);
            mod.OnInitializeMelon();
            mod.OnLateInitializeMelon();
            return mod;
        }

        internal static void RunFrame(float deltaTime)
        {
            // Summed in double, so that ten frames of 0.1 s make one second exactly.
            Time.time = (float)(_seconds += deltaTime);
            Time.frameCount++;
            foreach (var mod in Mods) mod.OnUpdate();
            MelonCoroutines.Process();
            foreach (var mod in Mods) mod.OnLateUpdate();
        }

        internal static void ReloadPreferences()
        {
            MelonPreferences.Load();
            foreach (var mod in Mods) mod.OnPreferencesLoaded();
        }
    }
}
