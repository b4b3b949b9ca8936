/*
 * Stand-in for MelonLoader, which can't be had here: the mod's base class, its logger and the
 * preferences that live in UserData/MelonPreferences.cfg as TOML (read and written by Tomlet).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    /// <summary>Names the mod's class in its assembly, which is how MelonLoader finds the mod to load.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger LoggerInstance { get; }
        protected MelonMod() => LoggerInstance = new MelonLogger(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnLateUpdate() { }
    }

    /// <summary>Writes one line a message to the console.</summary>
    public class MelonLogger
    {
        private readonly string name;
        public MelonLogger(string name) => this.name = name;
        public void Msg(string txt) => Console.WriteLine($"[{name}] {txt}");
        public void Warning(string txt) => Console.WriteLine($"[{name}] Warning: {txt}");
    }

    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
        internal static TomlDocument ReadFile() => File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
    }

    public class MelonPreferences_Category
    {
        private readonly string identifier;
        /// <summary>The category's table as the file held it when the category was created.</summary>
        private readonly TomlTable saved;
        private readonly List<(string name, Func<object> value)> entries = new();

        internal MelonPreferences_Category(string identifier)
        {
            this.identifier = identifier;
            var doc = MelonPreferences.ReadFile();
            saved = doc.ContainsKey(identifier) ? doc.GetSubTable(identifier) : null;
        }

        /// <summary>Starts from the saved value when the file has one, else from the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var e = new MelonPreferences_Entry<T>
            {
                Value = saved != null && saved.ContainsKey(identifier) ? TomletMain.To<T>(saved.GetValue(identifier)) : default_value
            };
            entries.Add((identifier, () => e.Value));
            return e;
        }

        /// <summary>Rewrites this category's table in the file, keeping the other categories there.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            var doc = MelonPreferences.ReadFile();
            var table = new TomlTable();
            foreach (var (name, value) in entries)
            {
                var v = value();
                // A float goes through decimal so that 0.025 is written as 0.025, not as its double expansion.
                table.PutValue(name, TomletMain.ValueFrom(v is float f ? (double)(decimal)f : v));
            }
            doc.Entries[identifier] = table;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllText(MelonPreferences.FilePath, doc.SerializedValue);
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
        /// <summary>UserData under the current directory, unless the hosts' part points it elsewhere.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
