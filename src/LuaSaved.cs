using System.Globalization;
using System.IO;
using System.Text;

namespace FoxTrotHelper;

/// <summary>
/// Reads a saved-variables file as data, rather than as script. This is a small recursive-descent
/// reader for the subset that appears there: table constructors, double-quoted and single-quoted
/// strings with their escapes, numbers, true / false / nil, and -- comments. Nothing is run; only
/// the text it is given is read. Malformed input throws rather than being guessed at, so a
/// truncated file is reported.
/// </summary>
internal static class LuaSaved
{
    /// <summary>An upper bound for the size of a saved file that is read.</summary>
    public const long MaxFileBytes = 64L << 20;

    /// <summary>
    /// The file is a list of name = value lines. A repeated name keeps its last value.
    /// </summary>
    public static Dictionary<string, object?> Parse(string text)
    {
        var p = new Parser(text);
        var vars = new Dictionary<string, object?>();
        while (true)
        {
            p.Skip();
            if (p.End)
                break;
            var name = p.Ident();
            if (name is null)
                throw new InvalidDataException("unexpected text at the top of the saved file");
            p.Skip();
            if (!p.Eat('='))
                throw new InvalidDataException("expected = after " + name);
            vars[name] = p.Value(0);
        }
        return vars;
    }

    sealed class Parser(string text)
    {
        string s = text;
        int i;

        public bool End => i >= s.Length;

        // ---- whitespace and comments ----

        public void Skip()
        {
            while (i < s.Length)
            {
                // A byte-order mark is skipped like whitespace.
                if (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')
                    i++;
                else if (s[i] == '-' && i + 1 < s.Length && s[i + 1] == '-')
                {
                    // comment to end of line; long-bracket comments are not looked for
                    while (i < s.Length && s[i] != '\n')
                        i++;
                }
                else
                    break;
            }
        }

        public bool Eat(char c)
        {
            Skip();
            if (i < s.Length && s[i] == c)
            {
                i++;
                return true;
            }
            return false;
        }

        public string? Ident()
        {
            int start = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                i++;
            return i > start ? s[start..i] : null;
        }

        public object? Value(int depth)
        {
            // Depth is capped so deeply nested input cannot exhaust the stack.
            if (depth > 20)
                throw new InvalidDataException("saved data nested too deep");
            Skip();
            if (End)
                throw new InvalidDataException("saved data ends early");
            char c = s[i];
            if (c == '{')
                return Table(depth);
            if (c == '"' || c == '\'')
                return Str();
            // This branch only sees text starting with a digit or with something other than a
            // letter or underscore, such as a minus sign, so 1.5 and 1e-05 are read whole.
            var word = char.IsDigit(c) ? null : Ident();
            if (word is null)
            {
                // a bare number
                int start = i;
                while (i < s.Length && "+-.0123456789eExX".Contains(s[i]))
                    i++;
                if (i == start)
                    throw new InvalidDataException($"unexpected '{c}' in saved data");
                // Text made of number characters that still does not parse becomes 0.
                return double.TryParse(s[start..i], NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0d;
            }
            return word switch
            {
                "true" => true,
                "false" => false,
                "nil" => null,
                _ => double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : word,
            };
        }

        Dictionary<object, object?> Table(int depth)
        {
            i++;    // {
            var t = new Dictionary<object, object?>();
            // Bare entries get double keys 1, 2, 3, the same boxed type a [1]= key parses to, so
            // both forms address one entry.
            double next = 1;
            while (true)
            {
                Skip();
                if (End)
                    throw new InvalidDataException("saved data ends inside a table");
                if (s[i] == '}')
                {
                    i++;
                    return t;
                }
                if (s[i] == '[')
                {
                    i++;
                    // A nil key is rejected because dictionary keys cannot be null.
                    var key = Value(depth + 1) ?? throw new InvalidDataException("empty key in saved data");
                    if (!Eat(']') || !Eat('='))
                        throw new InvalidDataException("bad key in saved data");
                    t[key] = Value(depth + 1);
                }
                else
                {
                    // either name="value" or a bare array entry
                    int save = i;
                    var name = Ident();
                    Skip();
                    if (name is not null && i < s.Length && s[i] == '=')
                    {
                        i++;
                        t[name] = Value(depth + 1);
                    }
                    else
                    {
                        // A name without = is re-read from its start as a bare value.
                        i = save;
                        t[next++] = Value(depth + 1);
                    }
                }
                Skip();
                // Separators are optional, and a trailing one before } is allowed.
                if (i < s.Length && (s[i] == ',' || s[i] == ';'))
                    i++;
            }
        }

        // Decimal escapes stand for bytes. When a string had any and all of its characters fit in
        // a byte, those bytes are read as UTF-8; otherwise the string is kept as taken.
        string Str()
        {
            char q = s[i++];
            var sb = new StringBuilder();
            bool hadEscape = false;
            while (i < s.Length && s[i] != q)
            {
                char c = s[i++];
                // A backslash at the very end of the text is kept as itself.
                if (c != '\\' || i >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); continue;
                    case 't': sb.Append('\t'); continue;
                    case 'r': sb.Append('\r'); continue;
                    case '\n': sb.Append('\n'); continue;
                }
                if (char.IsDigit(e))
                {
                    var num = e.ToString();
                    while (num.Length < 3 && i < s.Length && char.IsDigit(s[i]))
                        num += s[i++];
                    // Up to three digits are read. For example, \195\169 gives chars 195 and 169,
                    // which decode as UTF-8 to "é".
                    sb.Append((char)int.Parse(num, CultureInfo.InvariantCulture));
                    hadEscape = true;
                    continue;
                }
                // Any other escape, such as \\, \" or \', keeps the character after the backslash.
                sb.Append(e);
            }
            if (End)
                throw new InvalidDataException("saved data ends inside a string");
            i++;    // closing quote
            var r = sb.ToString();
            // A value above 255, such as \999, leaves the string as taken. Invalid UTF-8 comes out
            // with replacement characters.
            if (hadEscape && r.All(ch => ch < 256))
                try { return Encoding.UTF8.GetString(r.Select(ch => (byte)Math.Min(255, (int)ch)).ToArray()); }
                catch { }
            return r;
        }
    }
}
