// Stand-in for BepInEx.Configuration's TomlTypeConverter and TypeConverter: turns setting values into their
// config-file text and back, for the built-in types (string, bool, numbers, enums, KeyboardShortcut, Color as
// RRGGBBAA hex, Vector2 as {"x":..,"y":..}) and any added with AddConverter.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => (bool)o ? "true" : "false", ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(KeyboardShortcut)] = new TypeConverter { ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s) },
            [typeof(Color)] = new TypeConverter { ConvertToString = (o, t) => ColorToHex((Color)o), ConvertToObject = (s, t) => HexToColor(s) },
            [typeof(Vector2)] = new TypeConverter
            {
                ConvertToString = (o, t) => { var v = (Vector2)o; return "{\"x\":" + v.x.ToString("R", Inv) + ",\"y\":" + v.y.ToString("R", Inv) + "}"; },
                ConvertToObject = (s, t) =>
                {
                    // Only the exact "x": and "y": prefixes are stripped, and the two parts are
                    // read in order, so {"y":2,"x":1} gives (2, 1) here; BepInEx reads the text
                    // with Unity's JsonUtility, which matches values by name.
                    string[] parts = s.Trim().TrimStart('{').TrimEnd('}').Replace("\"x\":", "").Replace("\"y\":", "").Split(',');
                    if (parts.Length != 2) throw new FormatException("expected {\"x\":X,\"y\":Y}");
                    return new Vector2(float.Parse(parts[0].Trim(), NumberStyles.Float, Inv), float.Parse(parts[1].Trim(), NumberStyles.Float, Inv));
                }
            },
        };

        private static readonly TypeConverter EnumConverter = new TypeConverter
        {
            ConvertToString = (o, t) => o.ToString(),
            ConvertToObject = (s, t) => Enum.Parse(t, s, true)
        };

        static TomlTypeConverter()
        {
            // Numbers in the invariant culture; floats round-trip.
            foreach (var type in new[] { typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
                                         typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) })
                Converters[type] = new TypeConverter
                {
                    ConvertToString = (o, t) => o is float f ? f.ToString("R", Inv) : o is double d ? d.ToString("R", Inv) : Convert.ToString(o, Inv),
                    ConvertToObject = (s, t) => Convert.ChangeType(s, t, Inv)
                };
        }

        public static bool AddConverter(Type type, TypeConverter converter)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            if (CanConvert(type))
            {
                Logger.CreateLogSource("BepInEx").LogWarning("Tried to add a TomlConverter when one already exists for type " + type.FullName);
                return false;
            }
            Converters.Add(type, converter);
            return true;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return EnumConverter;
            return Converters.TryGetValue(valueType, out var converter) ? converter : null;
        }

        public static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;

        public static string ConvertToString(object value, Type valueType)
            => (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType)).ConvertToString(value, valueType);

        public static object ConvertToValue(string value, Type valueType)
            => (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name)).ConvertToObject(value, valueType);

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        private static string ColorToHex(Color c)
        {
            string Byte(float v) => ((int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f)).ToString("X2");
            return Byte(c.r) + Byte(c.g) + Byte(c.b) + Byte(c.a);
        }

        private static Color HexToColor(string s)
        {
            s = s.Trim().TrimStart('#');
            // Only six- and eight-digit hex is accepted here; BepInEx parses with Unity's
            // ColorUtility.TryParseHtmlString, which also accepts three- and four-digit hex.
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, Inv, out _)) throw new FormatException("expected RRGGBB or RRGGBBAA hex");
            float Channel(int i) => i + 2 <= s.Length ? byte.Parse(s.Substring(i, 2), NumberStyles.HexNumber, Inv) / 255f : 1f;
            return new Color(Channel(0), Channel(2), Channel(4), Channel(6));
        }

        private static string Escape(string s)
        {
            if (s == null) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
