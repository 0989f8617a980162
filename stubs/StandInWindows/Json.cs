// Part of the stand-in Windows host: the smallest JSON reader and writer it needs, so every copy of the host runs
// alone under Mono with no package dlls beside it. Objects are JsonObject, arrays List<object?>.
global using JsonObject = System.Collections.Generic.Dictionary<string, object?>;
using System.Collections;
using System.Globalization;
using System.Text;

namespace CynoVan.StandInWindows;

internal static class Json
{
    public static JsonObject Obj(params object?[] pairs)
    {
        var result = new JsonObject();
        for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]!] = pairs[i + 1];
        return result;
    }

    public static string? Str(this JsonObject? o, string key) => o != null && o.TryGetValue(key, out object? v) ? v as string : null;

    public static JsonObject ObjectAt(this JsonObject o, string key) =>
        o.TryGetValue(key, out object? v) && v is JsonObject d ? d : Obj();

    public static IEnumerable<JsonObject> ObjectsAt(this JsonObject o, string key) =>
        o.TryGetValue(key, out object? v) && v is List<object?> l ? l.OfType<JsonObject>() : Enumerable.Empty<JsonObject>();

    public static JsonObject ParseFile(string path) =>
        Parse(File.ReadAllText(path)) as JsonObject ?? throw new FormatException(path + " holds no JSON object");

    public static object? Parse(string text)
    {
        int i = 0;
        object? value = Value(text, ref i);
        return Skip(text, ref i) == text.Length ? value : throw new FormatException("JSON: unexpected text at " + i);
    }

    public static string Write(object? value) => value switch
    {
        null => "null",
        string s => "\"" + string.Concat(s.Select(c => c == '"' || c == '\\' ? "\\" + c : c < ' ' ? "\\u" + ((int)c).ToString("x4") : c.ToString())) + "\"",
        bool b => b ? "true" : "false",
        IDictionary<string, object?> d => "{" + string.Join(",", d.Select(p => Write(p.Key) + ":" + Write(p.Value))) + "}",
        IEnumerable e => "[" + string.Join(",", e.Cast<object?>().Select(Write)) + "]",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Write(value.ToString())
    };

    private static int Skip(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        return i;
    }

    private static void Expect(string s, ref int i, char c)
    {
        if (Skip(s, ref i) >= s.Length || s[i++] != c) throw new FormatException("JSON: expected '" + c + "' at " + i);
    }

    private static object? Value(string s, ref int i)
    {
        if (Skip(s, ref i) >= s.Length) throw new FormatException("JSON: unexpected end");
        char c = s[i];
        if (c == '{' || c == '[')
        {
            i++;
            var obj = Obj();
            var list = new List<object?>();
            bool more = Skip(s, ref i) < s.Length && s[i] != (c == '{' ? '}' : ']');
            while (more)
            {
                if (c == '[') list.Add(Value(s, ref i));
                else
                {
                    string key = (string)Value(s, ref i)!;
                    Expect(s, ref i, ':');
                    obj[key] = Value(s, ref i);
                }
                more = Skip(s, ref i) < s.Length && s[i] == ',';
                if (more) i++;
            }
            Expect(s, ref i, c == '{' ? '}' : ']');
            return c == '{' ? obj : list;
        }
        if (c == '"')
        {
            var sb = new StringBuilder();
            for (i++; i < s.Length && s[i] != '"'; i++)
            {
                if (s[i] != '\\') sb.Append(s[i]);
                else if (s[++i] == 'u') sb.Append((char)Convert.ToInt32(s.Substring((i += 4) - 3, 4), 16));
                else sb.Append(s[i] switch { 'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t', char other => other });
            }
            Expect(s, ref i, '"');
            return sb.ToString();
        }
        foreach (var (word, value) in new (string, object?)[] { ("true", true), ("false", false), ("null", null) })
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0)
            {
                i += word.Length;
                return value;
            }
        }
        int start = i;
        while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0) i++;
        // Every number comes back as a double, whereas a library such as System.Text.Json keeps
        // the literal and lets the caller pick the numeric type.
        return start < i ? double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture) : throw new FormatException("JSON: unexpected '" + c + "' at " + i);
    }
}
