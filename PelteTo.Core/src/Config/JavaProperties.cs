using System.Globalization;
using System.Text;

namespace PelteTo.Core.Config;

/// <summary>A settings file in Java's <c>.properties</c> format: <c>key=value</c> lines, <c>#</c> and <c>!</c> comments,
/// backslash escapes and continuation lines. Non-ASCII text is written as <c>\uXXXX</c>.</summary>
public sealed class JavaProperties
{
    /// <summary>
    /// Keys compare ordinally, so "Key" and "key" are separate entries.
    /// </summary>
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    /// <summary>A missing file gives an empty set.</summary>
    public static JavaProperties Load(string path)
    {
        var props = new JavaProperties();
        if (!File.Exists(path)) return props;
        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        for (int i = 0; i < lines.Length; i++)
        {
            // Only leading blanks are removed; trailing blanks stay part of the value.
            string line = lines[i].TrimStart(' ', '\t', '\f');
            if (line.Length == 0 || line[0] is '#' or '!') continue;
            // A line ending in an unescaped backslash goes on at the next line, minus its indent.
            while (EndsInContinuation(line) && i + 1 < lines.Length)
                line = line[..^1] + lines[++i].TrimStart(' ', '\t', '\f');
            // The key ends at the first unescaped '=', ':' or blank; with none, the whole line is
            // the key and the value is empty.
            int separator = line.Length;
            for (int j = 0; j < line.Length; j++)
            {
                // Skipping the escaped character makes "a\=b=c" give key "a=b" and value "c".
                if (line[j] == '\\') { j++; continue; }
                if (line[j] is '=' or ':' or ' ' or '\t' or '\f') { separator = j; break; }
            }
            string value = line[separator..].TrimStart(' ', '\t', '\f');
            // One '=' or ':' may follow the blanks after the key, so "a : b", "a=b" and "a b" all
            // give "b".
            if (value.Length > 0 && value[0] is '=' or ':') value = value[1..].TrimStart(' ', '\t', '\f');
            // Keys are unescaped only after splitting so that escaped separators survive; a
            // repeated key keeps its last value.
            props._values[Unescape(line[..separator])] = Unescape(value);
        }
        return props;
    }

    public string? Get(string key) => _values.TryGetValue(key, out string? value) ? value : null;

    public string Get(string key, string defaultValue) => Get(key) ?? defaultValue;

    public void Set(string key, string value) => _values[key] = value;

    public bool Remove(string key) => _values.Remove(key);

    /// <summary>Writes every entry, with the comment and the time on top; creates or replaces the file.</summary>
    public void Store(string path, string comment)
    {
        var text = new StringBuilder();
        text.Append('#').Append(comment).Append('\n');
        text.Append('#').Append(DateTimeOffset.Now.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
        foreach ((string key, string value) in _values)
            text.Append(Escape(key, isKey: true)).Append('=').Append(Escape(value, isKey: false)).Append('\n');
        // Written without a byte-order mark; after escaping, every entry is ASCII.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
    }

    private static bool EndsInContinuation(string line)
    {
        int backslashes = 0;
        for (int i = line.Length - 1; i >= 0 && line[i] == '\\'; i--) backslashes++;
        // An even run is escaped backslashes, so "x\\" ends in a literal backslash while "x\\\"
        // continues.
        return backslashes % 2 == 1;
    }

    private static string Unescape(string text)
    {
        if (!text.Contains('\\')) return text;
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A lone backslash at the end is kept as is.
            if (c != '\\' || i + 1 == text.Length) { result.Append(c); continue; }
            c = text[++i];
            // The four characters after 'u' must exist and be hex; otherwise the 'u' is kept
            // literally.
            if (c == 'u' && i + 4 < text.Length
                && int.TryParse(text.AsSpan(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
            {
                result.Append((char)code);
                i += 4;
                continue;
            }
            // Any other escaped character stands for itself, so "\=" gives "=".
            result.Append(c switch { 't' => '\t', 'n' => '\n', 'r' => '\r', 'f' => '\f', _ => c });
        }
        return result.ToString();
    }

    private static string Escape(string text, bool isKey)
    {
        var result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '\\': result.Append(@"\\"); break;
                case '\t': result.Append(@"\t"); break;
                case '\n': result.Append(@"\n"); break;
                case '\r': result.Append(@"\r"); break;
                case '\f': result.Append(@"\f"); break;
                // Spaces only matter where they would be trimmed: in a key, and at the start of a value.
                case ' ' when isKey || i == 0: result.Append(@"\ "); break;
                // '=' and ':' are escaped so they do not end a key on reload, and '#' and '!' so a
                // leading one is not read as a comment.
                case '=' or ':' or '#' or '!': result.Append('\\').Append(c); break;
                default:
                    if (c < 0x20 || c > 0x7e) result.Append(@"\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else result.Append(c);
                    break;
            }
        }
        return result.ToString();
    }
}
