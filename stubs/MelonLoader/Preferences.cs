// Stand-in for MelonLoader's preferences: categories of typed entries, loaded from and saved to
// UserData/MelonPreferences.cfg (TOML, through Tomlet) under the working folder, so a saved value
// comes back on the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static TomlDocument _doc = TomlDocument.CreateEmpty();

        public static string FilePath => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        internal static void Load()
        {
            Categories.Clear();
            _doc = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            MelonPreferences_Category cat = Categories.Find(c => c.Identifier == identifier);
            if (cat == null)
            {
                cat = new MelonPreferences_Category(identifier);
                Categories.Add(cat);
            }
            return cat;
        }

        internal static TomlValue Stored(string category, string entry)
        {
            if (_doc.TryGetValue(category, out TomlValue t) && t is TomlTable table && table.TryGetValue(entry, out TomlValue v))
            {
                return v;
            }
            return null;
        }

        /// <summary>
        /// Writes the given categories into the file, keeping the file's other categories.
        /// </summary>
        internal static void Save(params MelonPreferences_Category[] only)
        {
            foreach (MelonPreferences_Category cat in only.Length > 0 ? only : Categories.ToArray())
            {
                var table = new TomlTable();
                foreach (MelonPreferences_Entry e in cat.Entries)
                {
                    object v = e.BoxedValue;
                    TomlValue tv = v is float f
                        ? new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                        : TomletMain.ValueFrom(v.GetType(), v);
                    tv.Comments.PrecedingComment = e.Description ?? e.DisplayName;
                    table.Entries[e.Identifier] = tv;
                }
                _doc.Entries[cat.Identifier] = table;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, _doc.SerializedValue);
        }

        public static void Save()
        {
            Save(new MelonPreferences_Category[0]);
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        /// <summary>
        /// Creates the entry, or returns the one already made; a value saved in the file wins
        /// over the default when it has the entry's type.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null,
            bool is_hidden = false, bool dont_save_default = false, Preferences.ValueValidator validator = null, string oldIdentifier = null)
        {
            // is_hidden, dont_save_default, validator and oldIdentifier are accepted but ignored
            // in this stub, whereas MelonLoader acts on them.
            if (Entries.Find(x => x.Identifier == identifier) is MelonPreferences_Entry<T> old)
            {
                return old;
            }
            var e = new MelonPreferences_Entry<T>
            {
                Identifier = identifier,
                DisplayName = display_name ?? identifier,
                Description = description,
                Value = default_value
            };
            TomlValue stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored != null)
            {
                try
                {
                    e.Value = TomletMain.To<T>(stored);
                }
                catch (Exception)
                {
                    Console.WriteLine("[MelonLoader] [WARNING] " + Identifier + "." + identifier + " in the file is not a " + typeof(T).Name + "; the default is kept");
                }
            }
            Entries.Add(e);
            return e;
        }

        public void SaveToFile(bool printmsg = true)
        {
            MelonPreferences.Save(this);
            if (printmsg)
            {
                Console.WriteLine("[MelonLoader] saved " + Identifier + " to " + MelonPreferences.FilePath);
            }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Setting Value raises no event here, unlike MelonLoader's entries, which report changes
        /// through OnEntryValueChanged.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}

namespace MelonLoader.Preferences
{
    /// <summary>
    /// Empty in this stub; MelonLoader's ValueValidator declares abstract IsValid and EnsureValid
    /// methods.
    /// </summary>
    public abstract class ValueValidator
    {
    }
}
