using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RunicInscriptions;

/// <summary>
/// The text form of inscriptions, for the character files and for packs (*.runes), plain enough
/// to write by hand:
/// <code>
/// # a comment
/// [inscription]
/// Scene = SomeTown
/// Position = 12.5, 3, -40.25
/// Rotation = 0, 0.7071068, 0, 0.7071068
/// Text = WELCOME\nTRAVELLER
/// Color = 1, 0.42, 0.08, 1
/// </code>
/// Each inscription starts at <c>[inscription]</c>, then <c>Field = value</c> lines named after
/// the public fields of Inscription and RuneStyle. A field left out keeps its default; an absent Id
/// stays null. Numbers use the invariant culture; vectors, rotations and colours are
/// comma-separated. In a text, <c>\n</c> is a line break, <c>\\</c> a backslash, and <c>\s</c> a
/// space at either end (values are trimmed).
/// </summary>
internal static class TextFormat
{
    const string Header = "[inscription]";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Declaration order, which is the written order. Style is written through its own fields.
    static readonly FieldInfo[] InscriptionFields = typeof(Inscription)
        .GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.Name != nameof(Inscription.Style)).ToArray();
    static readonly FieldInfo[] StyleFields = typeof(RuneStyle).GetFields(BindingFlags.Public | BindingFlags.Instance);

    public static List<Inscription> Read(string text)
    {
        var list = new List<Inscription>();
        Inscription ins = null;
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Trim also drops the \r of Windows line ends; a byte order mark may open the text.
            string line = (i == 0 ? lines[i].TrimStart('\uFEFF') : lines[i]).Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            try
            {
                if (line.StartsWith("["))
                {
                    if (!line.Equals(Header, StringComparison.OrdinalIgnoreCase))
                        throw new FormatException("unknown section " + line + ", expected " + Header);
                    list.Add(ins = new Inscription());
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) throw new FormatException("expected 'Field = value' or " + Header);
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (ins == null) throw new FormatException(key + " comes before any " + Header);

                var field = Find(InscriptionFields, key);
                object target = ins;
                if (field == null) { field = Find(StyleFields, key); target = ins.Style; }
                if (field == null) throw new FormatException("unknown field '" + key + "'");
                field.SetValue(target, Parse(value, field.FieldType, field.Name));
            }
            catch (FormatException e)
            {
                throw new FormatException("line " + (i + 1) + ": " + e.Message, e);
            }
        }
        return list;
    }

    public static string Write(IEnumerable<Inscription> list)
    {
        var sb = new StringBuilder();
        foreach (var ins in list)
        {
            sb.Append(Header).Append('\n');
            foreach (var f in InscriptionFields)
            {
                var value = f.GetValue(ins);
                // A null string is left out, so it reads back as null.
                if (value != null) sb.Append(f.Name).Append(" = ").Append(Format(value)).Append('\n');
            }
            if (ins.Style != null) sb.Append(Fields(ins.Style));
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>The style's lines, as Write writes them.</summary>
    public static string Fields(RuneStyle style)
    {
        var sb = new StringBuilder();
        foreach (var f in StyleFields)
            sb.Append(f.Name).Append(" = ").Append(Format(f.GetValue(style))).Append('\n');
        return sb.ToString();
    }

    static FieldInfo Find(FieldInfo[] fields, string name) =>
        fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    // "R" keeps every float exactly.
    static string Num(float f) => f.ToString("R", Inv);

    static string Format(object value) => value switch
    {
        string s => Escape(s),
        float f => Num(f),
        bool b => b ? "true" : "false",
        long n => n.ToString(Inv),
        Vector3 v => Num(v.x) + ", " + Num(v.y) + ", " + Num(v.z),
        Quaternion q => Num(q.x) + ", " + Num(q.y) + ", " + Num(q.z) + ", " + Num(q.w),
        Color c => Num(c.r) + ", " + Num(c.g) + ", " + Num(c.b) + ", " + Num(c.a),
        _ => value.ToString() // enums, by name
    };

    static object Parse(string s, Type type, string name)
    {
        if (type == typeof(string)) return Unescape(s);
        if (type == typeof(float)) return Number(s, name);
        if (type == typeof(bool))
        {
            if (bool.TryParse(s, out var b)) return b;
            throw new FormatException(name + ": '" + s + "' is not true or false");
        }
        if (type == typeof(long))
        {
            if (long.TryParse(s, NumberStyles.Integer, Inv, out var n)) return n;
            throw new FormatException(name + ": '" + s + "' is not a whole number");
        }
        if (type.IsEnum)
        {
            // Names only: Enum.TryParse would also take any number.
            var match = Enum.GetNames(type).FirstOrDefault(n => n.Equals(s, StringComparison.OrdinalIgnoreCase));
            if (match != null) return Enum.Parse(type, match);
            throw new FormatException(name + ": '" + s + "' is not one of " + string.Join(", ", Enum.GetNames(type)));
        }
        if (type == typeof(Vector3)) { var n = Floats(s, name, 3); return new Vector3(n[0], n[1], n[2]); }
        if (type == typeof(Quaternion)) { var n = Floats(s, name, 4); return new Quaternion(n[0], n[1], n[2], n[3]); }
        if (type == typeof(Color))
        {
            // The alpha may be left out.
            var n = Floats(s, name, 3, 4);
            return new Color(n[0], n[1], n[2], n.Length > 3 ? n[3] : 1f);
        }
        throw new NotSupportedException(name + ": no text form for " + type.Name);
    }

    static float Number(string s, string name)
    {
        if (float.TryParse(s.Trim(), NumberStyles.Float, Inv, out var f)) return f;
        throw new FormatException(name + ": '" + s.Trim() + "' is not a number");
    }

    static float[] Floats(string s, string name, params int[] counts)
    {
        var parts = s.Split(',');
        if (!counts.Contains(parts.Length))
            throw new FormatException(name + ": expected " + string.Join(" or ", counts) + " numbers, got '" + s + "'");
        return parts.Select(p => Number(p, name)).ToArray();
    }

    static string Escape(string s)
    {
        s = s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        // Values are trimmed on reading, so a space at either end is written as \s.
        if (s.StartsWith(" ")) s = "\\s" + s.Substring(1);
        if (s.EndsWith(" ")) s = s.Substring(0, s.Length - 1) + "\\s";
        return s;
    }

    static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\') { sb.Append(s[i]); continue; }
            if (++i == s.Length) throw new FormatException("a text ends with a lone \\ (write \\\\)");
            switch (s[i])
            {
                case '\\': sb.Append('\\'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 's': sb.Append(' '); break;
                default: throw new FormatException("unknown escape \\" + s[i] + " in a text (write \\\\ for a backslash)");
            }
        }
        return sb.ToString();
    }
}
