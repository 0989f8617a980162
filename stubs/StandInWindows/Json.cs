// Stand-in helper (not a Windows program): the smallest JSON reader and writer the stand-in Windows host
// needs, so every copy of the host exe runs alone under Mono with no package dlls beside it.
// Objects are Dictionary<string, object?>, arrays List<object?>, numbers double.
using System.Collections;
using System.Globalization;
using System.Text;

namespace CynoVan.StandInWindows;

internal static class Json
{
    public static object? Parse(string text)
    {
        int i = 0;
        object? value = Value(text, ref i);
        Skip(text, ref i);
        return i == text.Length ? value : throw new FormatException("JSON: unexpected text at " + i);
    }

    public static Dictionary<string, object?> ParseFile(string path) =>
        Parse(File.ReadAllText(path)) as Dictionary<string, object?> ?? throw new FormatException(path + " holds no JSON object");

    public static Dictionary<string, object?> Obj(params object?[] pairs)
    {
        var result = new Dictionary<string, object?>();
        for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]!] = pairs[i + 1];
        return result;
    }

    public static string? Str(this Dictionary<string, object?>? o, string key) =>
        o != null && o.TryGetValue(key, out object? v) ? v as string : null;

    public static Dictionary<string, object?> O(this Dictionary<string, object?> o, string key) =>
        o.TryGetValue(key, out object? v) && v is Dictionary<string, object?> d ? d : new Dictionary<string, object?>();

    public static IEnumerable<Dictionary<string, object?>> A(this Dictionary<string, object?> o, string key) =>
        o.TryGetValue(key, out object? v) && v is List<object?> l ? l.OfType<Dictionary<string, object?>>() : Enumerable.Empty<Dictionary<string, object?>>();

    public static string Write(object? value)
    {
        var sb = new StringBuilder();
        Write(sb, value);
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, object? value)
    {
        switch (value)
        {
            case null: sb.Append("null"); break;
            case string s: Quote(sb, s); break;
            case bool b: sb.Append(b ? "true" : "false"); break;
            case IDictionary<string, object?> d:
                sb.Append('{');
                foreach (var pair in d)
                {
                    if (sb[sb.Length - 1] != '{') sb.Append(',');
                    Quote(sb, pair.Key);
                    sb.Append(':');
                    Write(sb, pair.Value);
                }
                sb.Append('}');
                break;
            case IEnumerable e:
                sb.Append('[');
                foreach (object? item in e)
                {
                    if (sb[sb.Length - 1] != '[') sb.Append(',');
                    Write(sb, item);
                }
                sb.Append(']');
                break;
            case IFormattable f: sb.Append(f.ToString(null, CultureInfo.InvariantCulture)); break;
            default: Quote(sb, value.ToString() ?? ""); break;
        }
    }

    private static void Quote(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        sb.Append('"');
    }

    private static void Skip(string s, ref int i)
    {
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
    }

    private static void Expect(string s, ref int i, char c)
    {
        Skip(s, ref i);
        if (i >= s.Length || s[i] != c) throw new FormatException("JSON: expected '" + c + "' at " + i);
        i++;
    }

    private static object? Value(string s, ref int i)
    {
        Skip(s, ref i);
        if (i >= s.Length) throw new FormatException("JSON: unexpected end");
        char c = s[i];
        if (c == '{' || c == '[')
        {
            i++;
            char close = c == '{' ? '}' : ']';
            var obj = new Dictionary<string, object?>();
            var list = new List<object?>();
            Skip(s, ref i);
            bool more = i < s.Length && s[i] != close;
            while (more)
            {
                if (c == '{')
                {
                    Skip(s, ref i);
                    string key = Text(s, ref i);
                    Expect(s, ref i, ':');
                    obj[key] = Value(s, ref i);
                }
                else
                {
                    list.Add(Value(s, ref i));
                }
                Skip(s, ref i);
                more = i < s.Length && s[i] == ',';
                if (more) i++;
            }
            Expect(s, ref i, close);
            return c == '{' ? obj : list;
        }
        if (c == '"') return Text(s, ref i);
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
        if (start == i) throw new FormatException("JSON: unexpected '" + c + "' at " + i);
        return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
    }

    private static string Text(string s, ref int i)
    {
        Expect(s, ref i, '"');
        var sb = new StringBuilder();
        while (i < s.Length && s[i] != '"')
        {
            char c = s[i++];
            if (c != '\\')
            {
                sb.Append(c);
                continue;
            }
            c = s[i++];
            sb.Append(c switch
            {
                'b' => '\b', 'f' => '\f', 'n' => '\n', 'r' => '\r', 't' => '\t',
                'u' => (char)Convert.ToInt32(s.Substring((i += 4) - 4, 4), 16),
                _ => c
            });
        }
        Expect(s, ref i, '"');
        return sb.ToString();
    }
}
