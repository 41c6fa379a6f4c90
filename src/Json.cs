/*
 * Turns JSON text into the serializer's loose object graph and writes such graphs back as indented
 * text. The getters accept any object, treat anything that is not a string-keyed dictionary as
 * empty, and fall back to null or a caller default when a key is missing or its value won't
 * convert. Clone chains Write and then Parse, so a copy comes back in the same shapes Parse
 * produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

// Общий JSON-хелпер. JavaScriptSerializer отдаёт object/Dictionary<string,object>/object[]/double/bool/string.
static class Json
{
    public static object Parse(string s)
    {
        // The limit is 16 * 1024 * 1024 = 16,777,216 characters, and longer input throws instead
        // of being parsed.
        var ser = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        return ser.DeserializeObject(s);
    }

    public static Dictionary<string, object> Obj(object o)
    {
        // Arrays and scalars give null here, which lets the getters below chain over untyped
        // values.
        return o as Dictionary<string, object>;
    }

    public static object Get(object d, string k)
    {
        var dd = Obj(d);
        object v;
        // A missing key and a container that is not an object both return null, the same as a JSON
        // null value.
        if (dd == null || !dd.TryGetValue(k, out v)) return null;
        return v;
    }

    public static string Str(object d, string k)
    {
        var v = Get(d, k);
        // Invariant culture keeps the text locale-independent, so 1.5 becomes "1.5" and not "1,5".
        return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public static long Long(object d, string k, long def)
    {
        var v = Get(d, k);
        if (v == null) return def;
        // Convert rounds a double to the nearest even value (2.5 gives 2), parses numeric strings
        // ("12" gives 12), and turns true into 1. Text that isn't a number, or a value out of
        // range, throws and gives def.
        try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch (Exception) { return def; }
    }

    public static bool Bool(object d, string k, bool def)
    {
        var v = Get(d, k);
        // Only a real bool counts, so the string "true" or the number 1 gives def.
        return v is bool ? (bool)v : def;
    }

    public static object[] Arr(object d, string k)
    {
        var v = Get(d, k);
        // Both object[] and ArrayList are accepted, and a single non-array value gives null rather
        // than a one-element array.
        var a = v as object[];
        if (a != null) return a;
        var al = v as System.Collections.ArrayList;
        return al == null ? null : al.ToArray();
    }

    // Глубокая копия через round-trip: дёшево и без возни с рефлексией.
    public static object Clone(object o)
    {
        return Parse(Write(o));
    }

    public static string Write(object o)
    {
        var sb = new StringBuilder();
        W(sb, o, 0);
        return sb.ToString();
    }

    static void W(StringBuilder sb, object o, int ind)
    {
        // pad indents the children and pad0 indents the closing bracket; at level 2 they are 6 and
        // 4 spaces.
        string pad = new string(' ', (ind + 1) * 2), pad0 = new string(' ', ind * 2);
        if (o == null) { sb.Append("null"); return; }
        if (o is string) { Q(sb, (string)o); return; }
        if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
        // This check runs before the IEnumerable branch because a dictionary is enumerable too and
        // would otherwise be written as an array.
        if (o is IDictionary)
        {
            var d = (IDictionary)o;
            if (d.Count == 0) { sb.Append("{}"); return; }
            sb.Append("{\n");
            int n = 0;
            foreach (DictionaryEntry e in d)
            {
                sb.Append(pad);
                // Keys are quoted after conversion, so a non-string key such as 5 is written as
                // "5".
                Q(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                sb.Append(": ");
                W(sb, e.Value, ind + 1);
                // With 3 entries, n reaches 1, 2 and 3, so only the last entry ends without a
                // comma.
                sb.Append(++n < d.Count ? ",\n" : "\n");
            }
            sb.Append(pad0).Append("}");
            return;
        }
        // Strings are enumerable as chars but were already handled above, so they never reach this
        // branch.
        if (o is IEnumerable)
        {
            var list = new List<object>();
            // The items are copied into a list first so the count is known before writing and the
            // source is walked only once.
            foreach (var v in (IEnumerable)o) list.Add(v);
            if (list.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            for (int i = 0; i < list.Count; i++)
            {
                sb.Append(pad);
                W(sb, list[i], ind + 1);
                sb.Append(i + 1 < list.Count ? ",\n" : "\n");
            }
            sb.Append(pad0).Append("]");
            return;
        }
        // The "R" format round-trips, so Parse gets back the same double and 0.1 stays 0.1.
        if (o is double) { sb.Append(((double)o).ToString("R", CultureInfo.InvariantCulture)); return; }
        if (o is float) { sb.Append(((float)o).ToString("R", CultureInfo.InvariantCulture)); return; }
        // Other numbers such as int, long or decimal go through invariant Convert, so 1234.5m is
        // written as 1234.5.
        sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
    }

    static void Q(StringBuilder sb, string s)
    {
        sb.Append('"');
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
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }
}
