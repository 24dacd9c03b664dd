using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CombatArms.Launcher.Core.Json
{
    /// <summary>
    /// Minimal JSON reader and writer: objects are Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, numbers double. Malformed text throws FormatException.
    /// </summary>
    public static class MiniJson
    {
        public static object Parse(string json)
        {
            if (json == null)
                throw new FormatException("JSON text is null");
            int pos = 0;
            object value = ParseValue(json, ref pos);
            SkipWhitespace(json, ref pos);
            if (pos != json.Length)
                throw Error(pos, "unexpected text after the value");
            return value;
        }

        /// <summary>Writes dictionaries, strings, numbers and null.</summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value)
        {
            if (value == null)
                sb.Append("null");
            else if (value is string s)
                WriteString(sb, s);
            else if (value is IDictionary<string, object> obj)
            {
                sb.Append('{');
                bool first = true;
                foreach (var pair in obj)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, pair.Key);
                    sb.Append(':');
                    Write(sb, pair.Value);
                }
                sb.Append('}');
            }
            else
                sb.Append(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
        }

        private static void WriteString(StringBuilder sb, string s)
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

        private static object ParseValue(string s, ref int pos)
        {
            SkipWhitespace(s, ref pos);
            if (pos >= s.Length)
                throw Error(pos, "unexpected end of text");

            char c = s[pos];
            if (c == '{') return ParseObject(s, ref pos);
            if (c == '[') return ParseArray(s, ref pos);
            if (c == '"') return ParseString(s, ref pos);
            if (TryLiteral(s, ref pos, "true")) return true;
            if (TryLiteral(s, ref pos, "false")) return false;
            if (TryLiteral(s, ref pos, "null")) return null;
            return ParseNumber(s, ref pos);
        }

        private static Dictionary<string, object> ParseObject(string s, ref int pos)
        {
            var result = new Dictionary<string, object>();
            pos++;
            SkipWhitespace(s, ref pos);
            if (pos < s.Length && s[pos] == '}') { pos++; return result; }
            while (true)
            {
                SkipWhitespace(s, ref pos);
                if (pos >= s.Length || s[pos] != '"')
                    throw Error(pos, "expected a property name");
                string key = ParseString(s, ref pos);
                Expect(s, ref pos, ':');
                result[key] = ParseValue(s, ref pos);
                if (NextIsEnd(s, ref pos, '}')) return result;
            }
        }

        private static List<object> ParseArray(string s, ref int pos)
        {
            var result = new List<object>();
            pos++;
            SkipWhitespace(s, ref pos);
            if (pos < s.Length && s[pos] == ']') { pos++; return result; }
            while (true)
            {
                result.Add(ParseValue(s, ref pos));
                if (NextIsEnd(s, ref pos, ']')) return result;
            }
        }

        /// <summary>After an element: true at the closing bracket, false after a comma.</summary>
        private static bool NextIsEnd(string s, ref int pos, char close)
        {
            SkipWhitespace(s, ref pos);
            if (pos < s.Length && s[pos] == ',') { pos++; return false; }
            Expect(s, ref pos, close);
            return true;
        }

        private static string ParseString(string s, ref int pos)
        {
            var sb = new StringBuilder();
            pos++;
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (pos >= s.Length) break;
                char e = s[pos++];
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
                        if (pos + 4 > s.Length || !int.TryParse(s.Substring(pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                            throw Error(pos, "bad \\u escape");
                        sb.Append((char)code);
                        pos += 4;
                        break;
                    default: throw Error(pos - 1, "bad escape");
                }
            }
            throw Error(pos, "unterminated string");
        }

        private static double ParseNumber(string s, ref int pos)
        {
            int start = pos;
            while (pos < s.Length && "+-0123456789.eE".IndexOf(s[pos]) >= 0) pos++;
            double value;
            if (pos == start || !double.TryParse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw Error(start, "unexpected character");
            return value;
        }

        private static bool TryLiteral(string s, ref int pos, string literal)
        {
            if (string.CompareOrdinal(s, pos, literal, 0, literal.Length) != 0) return false;
            pos += literal.Length;
            return true;
        }

        private static void Expect(string s, ref int pos, char c)
        {
            SkipWhitespace(s, ref pos);
            if (pos >= s.Length || s[pos] != c)
                throw Error(pos, "expected '" + c + "'");
            pos++;
        }

        private static void SkipWhitespace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        private static FormatException Error(int pos, string what)
        {
            return new FormatException("Invalid JSON at position " + pos + ": " + what);
        }
    }
}
