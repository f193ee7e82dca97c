/*
 * Turns JSON text into nested dictionaries, lists and scalars by recursive descent, and writes
 * escaped JSON string literals. Parse drives ReadValue, which looks at the first non-blank
 * character and hands off to the object, array, string, number or literal reader. Every reader
 * moves one shared ref position past what it consumed, so the caller resumes exactly where the
 * inner value ended. Whitespace between tokens is skipped by the callers around each token, while
 * ReadValue skips it before choosing a reader.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DSPQualitySystem.Save
{
    /// <summary>
    /// Minimal JSON reader/writer for the quality document: objects become
    /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, integers long, other numbers
    /// double, then string, bool or null. Bad input throws FormatException.
    /// </summary>
    public static class JsonLite
    {
        /// <summary>
        /// The whole text must be one value with only whitespace after it, so "1 2" reads 1, skips
        /// to position 2 and throws trailing data at 2.
        /// </summary>
        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("json: null text");
            int pos = 0;
            object value = ReadValue(text, ref pos);
            SkipWhite(text, ref pos);
            if (pos != text.Length) throw new FormatException("json: trailing data at " + pos);
            return value;
        }

        public static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s ?? string.Empty)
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

        private static object ReadValue(string t, ref int p)
        {
            SkipWhite(t, ref p);
            if (p >= t.Length) throw new FormatException("json: unexpected end");
            char c = t[p];
            if (c == '{') return ReadObject(t, ref p);
            if (c == '[') return ReadArray(t, ref p);
            if (c == '"') return ReadString(t, ref p);
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(t, ref p);
            // Literals match by ordinal prefix only, and any following character is left to the
            // caller, so a top-level "nullx" reads null and Parse then throws trailing data at 4.
            if (Word(t, ref p, "true")) return true;
            if (Word(t, ref p, "false")) return false;
            if (Word(t, ref p, "null")) return null;
            throw new FormatException("json: unexpected '" + c + "' at " + p);
        }

        private static Dictionary<string, object> ReadObject(string t, ref int p)
        {
            var map = new Dictionary<string, object>();
            p++;
            SkipWhite(t, ref p);
            if (p < t.Length && t[p] == '}') { p++; return map; }
            while (true)
            {
                SkipWhite(t, ref p);
                // After a comma a key must follow, so a trailing comma as in {"a":1,} throws here.
                if (p >= t.Length || t[p] != '"') throw new FormatException("json: key expected at " + p);
                string key = ReadString(t, ref p);
                SkipWhite(t, ref p);
                Expect(t, ref p, ':');
                // Duplicate keys do not throw: the later value overwrites the earlier one.
                map[key] = ReadValue(t, ref p);
                SkipWhite(t, ref p);
                if (p < t.Length && t[p] == ',') { p++; continue; }
                Expect(t, ref p, '}');
                return map;
            }
        }

        private static List<object> ReadArray(string t, ref int p)
        {
            var list = new List<object>();
            p++;
            SkipWhite(t, ref p);
            if (p < t.Length && t[p] == ']') { p++; return list; }
            while (true)
            {
                // After a comma ReadValue meets the next element, so a trailing comma as in [1,]
                // throws there on the unexpected ']'.
                list.Add(ReadValue(t, ref p));
                SkipWhite(t, ref p);
                if (p < t.Length && t[p] == ',') { p++; continue; }
                Expect(t, ref p, ']');
                return list;
            }
        }

        private static string ReadString(string t, ref int p)
        {
            var sb = new StringBuilder();
            // On entry p is on the opening quote, and on return it sits just past the closing
            // quote.
            p++;
            while (p < t.Length)
            {
                char c = t[p++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash as the last character leaves the loop and ends in the unterminated
                // string error.
                if (p >= t.Length) break;
                char e = t[p++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        if (p + 4 > t.Length || !int.TryParse(t.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw new FormatException("json: bad \\u escape at " + p);
                        sb.Append((char)code);
                        p += 4;
                        break;
                    default: throw new FormatException("json: bad escape '\\" + e + "' at " + p);
                }
            }
            throw new FormatException("json: unterminated string");
        }

        /// <summary>
        /// Takes an optional minus, then any run of digits and the characters . e E + - without
        /// checking their order, and leaves validation to the framework parsers. A run of digits
        /// alone gives a long ("12" gives 12L), and anything else gives a double ("1.5" gives 1.5).
        /// "99999999999999999999" overflows long.TryParse and falls through to double 1E+20, while
        /// "1-2" or a lone "-" fails both and throws.
        /// </summary>
        private static object ReadNumber(string t, ref int p)
        {
            int start = p;
            bool integer = true;
            if (t[p] == '-') p++;
            while (p < t.Length)
            {
                char c = t[p];
                if (c >= '0' && c <= '9') { p++; continue; }
                if (c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-') { integer = false; p++; continue; }
                break;
            }
            string s = t.Substring(start, p - start);
            long l;
            if (integer && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw new FormatException("json: bad number '" + s + "' at " + start);
        }

        private static bool Word(string t, ref int p, string w)
        {
            if (string.CompareOrdinal(t, p, w, 0, w.Length) != 0) return false;
            p += w.Length;
            return true;
        }

        private static void Expect(string t, ref int p, char c)
        {
            // Also throws at end of text, so an unclosed object or array reports the text length
            // as its position.
            if (p >= t.Length || t[p] != c) throw new FormatException("json: '" + c + "' expected at " + p);
            p++;
        }

        /// <summary>
        /// char.IsWhiteSpace also skips Unicode whitespace beyond JSON's four blank characters.
        /// </summary>
        private static void SkipWhite(string t, ref int p)
        {
            while (p < t.Length && char.IsWhiteSpace(t[p])) p++;
        }
    }
}
