// Stand-in for MelonLoader's preferences: categories of typed entries kept in
// <game>/UserData/MelonPreferences.cfg as TOML (one [table] per category, enums by name).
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
        internal static string FilePath;
        static TomlDocument _doc;
        static DateTime _stamp;
        // Counts the reads of the file, so entries know when to take their value from it again.
        internal static int Reads;
        static readonly Dictionary<string, MelonPreferences_Category> _categories = new Dictionary<string, MelonPreferences_Category>();

        // The file as read at the first use after MelonHost.Start, and read again once it was changed on
        // disk by someone else; tables of other mods are kept.
        internal static TomlDocument Doc
        {
            get
            {
                var exists = FilePath != null && File.Exists(FilePath);
                if (_doc != null && (!exists || File.GetLastWriteTimeUtc(FilePath) == _stamp)) return _doc;
                _doc = null;
                Reads++;
                try { if (exists) { _stamp = File.GetLastWriteTimeUtc(FilePath); _doc = new TomlParser().Parse(File.ReadAllText(FilePath)); } }
                catch (Exception e) { MelonLogger.Write("MelonLoader", "ERROR", "MelonPreferences.cfg could not be read, starting empty: " + e.Message); }
                return _doc ??= TomlDocument.CreateEmpty();
            }
        }

        internal static void Reset() { _doc = null; _categories.Clear(); }

        /// <summary>
        /// Save is internal here, so a mod cannot call it, unlike MelonLoader's public
        /// MelonPreferences.Save.
        /// </summary>
        internal static void Save()
        {
            if (FilePath == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Doc.SerializedValue);
            _stamp = File.GetLastWriteTimeUtc(FilePath);
        }

        /// <summary>
        /// displayName is ignored here; MelonLoader keeps it as the category's DisplayName.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            if (!_categories.TryGetValue(identifier, out var cat))
                _categories[identifier] = cat = new MelonPreferences_Category(identifier);
            return cat;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly string Identifier;
        readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        internal TomlTable Table
        {
            get
            {
                if (MelonPreferences.Doc.TryGetValue(Identifier, out var v) && v is TomlTable t) return t;
                t = new TomlTable { ForceNoInline = true };
                MelonPreferences.Doc.PutValue(Identifier, t);
                return t;
            }
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null, string description = null)
        {
            if (_entries.TryGetValue(identifier, out var old)) return (MelonPreferences_Entry<T>)old;
            var entry = new MelonPreferences_Entry<T>(this, identifier, defaultValue, description);
            _entries[identifier] = entry;
            return entry;
        }
    }

    /// <summary>
    /// Lacks the DefaultValue property and the OnEntryValueChanged event of MelonLoader's entries.
    /// </summary>
    public sealed class MelonPreferences_Entry<T>
    {
        readonly MelonPreferences_Category _cat;
        readonly string _id, _description;
        T _value;
        int _read;

        internal MelonPreferences_Entry(MelonPreferences_Category cat, string id, T defaultValue, string description)
        {
            _cat = cat; _id = id; _description = description; _value = defaultValue;
            // A value already in the file wins; an unreadable one is replaced by the default.
            var stored = cat.Table.TryGetValue(id, out var v) ? v : null;
            _read = MelonPreferences.Reads;
            try { if (stored != null) { _value = FromToml(stored); return; } }
            catch (Exception e) { MelonLogger.Write("MelonLoader", "WARNING", $"{cat.Identifier}.{id}: '{stored.StringValue}' is not a {typeof(T).Name} ({e.Message}); the default is used."); }
            Store();
        }

        public T Value
        {
            get
            {
                // The file was read again: its value, if it still holds a readable one, wins.
                var t = _cat.Table;
                if (_read != MelonPreferences.Reads && t.TryGetValue(_id, out var v))
                    try { _value = FromToml(v); } catch (Exception) { }
                _read = MelonPreferences.Reads;
                return _value;
            }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                Store();
            }
        }

        void Store()
        {
            var v = ToToml(_value);
            if (!string.IsNullOrEmpty(_description)) v.Comments.PrecedingComment = _description.Replace('\n', ' ');
            _cat.Table.PutValue(_id, v);
            // The file is written on every stored change, while MelonLoader keeps changes in
            // memory until MelonPreferences.Save is called or the game quits.
            MelonPreferences.Save();
        }

        static T FromToml(TomlValue v)
        {
            var t = typeof(T);
            if (t.IsEnum)
                return (T)(v is TomlString s ? Enum.Parse(t, s.Value.Trim(), true) : Enum.ToObject(t, ((TomlLong)v).Value));
            object n = v switch
            {
                TomlLong l => l.Value,
                TomlDouble d => d.Value,
                TomlString s => s.Value,
                _ => v.StringValue,
            };
            return (T)Convert.ChangeType(n, t, CultureInfo.InvariantCulture);
        }

        static TomlValue ToToml(T value) => value switch
        {
            Enum e => new TomlString(e.ToString()),
            int or long or short or byte => new TomlLong(Convert.ToInt64(value)),
            // Through the shortest text, so 1.1f is written as 1.1 and not 1.100000023841858.
            float f => new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
            double d => new TomlDouble(d),
            _ => new TomlString(Convert.ToString(value, CultureInfo.InvariantCulture)),
        };
    }
}
