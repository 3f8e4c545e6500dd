// Stand-in for MelonLoader's MelonPreferences (not the real one): typed entries kept in UserData/MelonPreferences.cfg as TOML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();
        // The file as last read and saved: category -> ordered (key, raw TOML value), kept for unknown keys.
        private static readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> _doc =
            new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();

        internal static string FilePath { get; private set; }

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            // display_name is ignored in this stub; MelonLoader stores it as the category's
            // DisplayName.
            return GetCategory(identifier) ?? Add(new MelonPreferences_Category(identifier));
        }

        private static MelonPreferences_Category Add(MelonPreferences_Category cat) { _categories.Add(cat); return cat; }

        public static MelonPreferences_Category GetCategory(string identifier)
        {
            return _categories.Find(c => c.Identifier == identifier);
        }

        public static void Save()
        {
            if (FilePath == null) return;
            foreach (var cat in _categories)
                foreach (var entry in cat.Entries)
                    SetRaw(cat.Identifier, entry.Identifier, entry.Serialize());
            var sb = new StringBuilder();
            foreach (var cat in _doc)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append('[').Append(Toml.Key(cat.Key)).Append("]\n");
                foreach (var kv in cat.Value) sb.Append(Toml.Key(kv.Key)).Append(" = ").Append(kv.Value).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, sb.ToString());
        }

        // The loader opens the game folder's file; Forget() drops every category (a fresh start).
        internal static void Open(string path)
        {
            Forget();
            FilePath = path;
            if (!File.Exists(path)) return;
            string cat = null, key = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[')
                {
                    int end = line.LastIndexOf(']');
                    cat = Toml.Unquote(line.Substring(1, (end > 0 ? end : line.Length) - 1).Trim());
                    key = null;
                    continue;
                }
                int eq = Toml.OutsideQuotes(line, '=');
                if (cat != null && eq > 0)
                {
                    key = Toml.Unquote(line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1);
                    int hash = Toml.OutsideQuotes(value, '#');
                    SetRaw(cat, key, (hash < 0 ? value : value.Substring(0, hash)).Trim());
                }
                else if (cat != null && key != null)
                    SetRaw(cat, key, GetRaw(cat, key) + "\n" + raw); // a value spread over lines, kept as written
            }
        }

        internal static void Forget()
        {
            _categories.Clear();
            _doc.Clear();
            FilePath = null;
        }

        internal static string GetRaw(string cat, string key)
        {
            var keys = _doc.Find(c => c.Key == cat).Value;
            return keys?.Find(k => k.Key == key).Value;
        }

        private static void SetRaw(string cat, string key, string value)
        {
            var keys = _doc.Find(c => c.Key == cat).Value;
            if (keys == null) _doc.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(cat, keys = new List<KeyValuePair<string, string>>()));
            int i = keys.FindIndex(k => k.Key == key);
            if (i >= 0) keys[i] = new KeyValuePair<string, string>(key, value);
            else keys.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        // A value already in the file wins over the default; the same identifier twice gives the first entry.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            // display_name and description are ignored in this stub, while MelonLoader's entry
            // keeps them as DisplayName and Description.
            var old = Entries.Find(e => e.Identifier == identifier);
            if (old != null) return (MelonPreferences_Entry<T>)old;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            string raw = MelonPreferences.GetRaw(Identifier, identifier);
            if (raw != null && Toml.TryParse(raw, out T saved)) entry.Value = saved;
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Serialize();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        /// <summary>
        /// Setting Value in this stub only stores it; MelonLoader's entry also raises its
        /// value-changed events.
        /// </summary>
        public T Value { get; set; }

        internal MelonPreferences_Entry(string identifier, T value)
        {
            Identifier = identifier;
            Value = value;
        }

        internal override string Serialize() => Toml.Write(Value);
    }

    // The little TOML the settings file needs: bare or quoted keys, strings, bools, integers, floats.
    internal static class Toml
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(object value)
        {
            switch (value)
            {
                case null: return "\"\"";
                case string s: return Quote(s);
                case bool b: return b ? "true" : "false";
                case float f: return Float(f, f.ToString("R", Inv));
                case IFormattable n: return n.ToString(null, Inv);
                default: return Quote(value.ToString());
            }
        }

        private static string Float(double v, string s)
        {
            if (double.IsNaN(v)) return "nan";
            if (double.IsInfinity(v)) return v > 0 ? "inf" : "-inf";
            return s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? s + ".0" : s;
        }

        public static bool TryParse<T>(string raw, out T value)
        {
            value = default;
            raw = raw.Trim();
            object v = null;
            var t = typeof(T);
            string num = raw.Replace("_", "");
            if (t == typeof(string)) v = raw.Length >= 2 && (raw[0] == '"' || raw[0] == '\'') ? Unquote(raw) : null;
            else if (t == typeof(bool)) v = raw == "true" ? true : raw == "false" ? false : (object)null;
            else if (t == typeof(int)) v = int.TryParse(num, NumberStyles.Integer, Inv, out int i) ? i : null;
            else if (t == typeof(float))
            {
                double d = 0;
                bool ok = true;
                switch (num.TrimStart('+'))
                {
                    case "inf": d = double.PositiveInfinity; break;
                    case "-inf": d = double.NegativeInfinity; break;
                    case "nan": case "-nan": d = double.NaN; break;
                    default: ok = double.TryParse(num, NumberStyles.Float, Inv, out d); break;
                }
                if (ok) v = (float)d;
            }
            if (v == null) return false;
            value = (T)v;
            return true;
        }

        public static string Key(string key)
        {
            foreach (char c in key)
                if (!(c < 128 && char.IsLetterOrDigit(c) || c == '_' || c == '-')) return Quote(key);
            return key.Length > 0 ? key : "\"\"";
        }

        public static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == 0x7f) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        // "basic" strings with escapes, 'literal' strings as written, anything else as is.
        public static string Unquote(string s)
        {
            if (s.Length < 2) return s;
            if (s[0] == '\'' && s[s.Length - 1] == '\'') return s.Substring(1, s.Length - 2);
            if (s[0] != '"' || s[s.Length - 1] != '"') return s;
            var sb = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length - 1) { sb.Append(c); continue; }
                char e = s[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                    case 'U':
                        int len = e == 'u' ? 4 : 8;
                        if (i + len < s.Length - 1 && int.TryParse(s.Substring(i + 1, len), NumberStyles.HexNumber, Inv, out int code))
                        { sb.Append(char.ConvertFromUtf32(code)); i += len; }
                        break;
                    default: sb.Append(e); break;
                }
            }
            return sb.ToString();
        }

        // Where the first `target` outside quotes stands, or -1: the '=' that ends a key, the '#'
        // that starts a comment.
        public static int OutsideQuotes(string line, char target)
        {
            char q = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q != '\0') { if (c == '\\' && q == '"') i++; else if (c == q) q = '\0'; }
                else if (c == '"' || c == '\'') q = c;
                else if (c == target) return i;
            }
            return -1;
        }
    }
}
