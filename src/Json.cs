/*
 * Small JSON reader and writer for the control messages, settings and update file. Objects are
 * Dictionary<string, object>, arrays List<object>, whole numbers long, other numbers double. The
 * typed getters give the caller's default for a missing key or a value of the wrong kind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace brideRio
{
    /// <summary>
    /// Every method is static and keeps no state. Reading runs ParseObject, then ParseValue, which
    /// recurses through objects and arrays while one index, passed by ref, moves forward through
    /// the text. Writing runs Stringify, then Write, which recurses through dictionaries and
    /// enumerables into one StringBuilder.
    /// </summary>
    static class Json
    {
        public static Dictionary<string, object> NewObj()
        {
            // Keys match by exact code units, so "Key" and "key" are different entries.
            return new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>JSON 객체 하나를 읽는다. 객체가 아니거나 깨진 글이면 null.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            if (text == null) return null;
            try
            {
                int i = 0;
                // On return i points just past the parsed value, and the next two lines use that
                // position.
                object v = ParseValue(text, ref i);
                SkipWs(text, ref i);
                // Text after the value makes the whole parse fail. For example, "{} x" gives null.
                // A valid non-object such as "[1]" also gives null through the as-cast below.
                if (i != text.Length) return null;
                return v as Dictionary<string, object>;
            }
            catch (FormatException) { return null; }
        }

        public static object Get(Dictionary<string, object> o, string key)
        {
            object v;
            // A key present with a JSON null looks the same as a missing key, so the typed getters
            // return their default for both.
            if (o == null || !o.TryGetValue(key, out v)) return null;
            return v;
        }

        public static string Str(Dictionary<string, object> o, string key, string def)
        {
            // Only string values count; a number such as 5 gives def, while an empty string is
            // returned as is.
            string s = Get(o, key) as string;
            return s ?? def;
        }

        public static long Long(Dictionary<string, object> o, string key, long def)
        {
            object v = Get(o, key);
            if (v is long) return (long)v;
            // The parser never yields int, but a dictionary built in code may hold one.
            if (v is int) return (int)v;
            // A double is truncated toward zero, so 2.9 gives 2 and -2.9 gives -2. NaN and
            // infinities fail these checks, and the 9.2e18 bound keeps the cast within long's
            // range.
            if (v is double && !double.IsNaN((double)v) && Math.Abs((double)v) < 9.2e18) return (long)(double)v;
            return def;
        }

        public static int Int(Dictionary<string, object> o, string key, int def)
        {
            // long.MinValue serves as the "no value" marker, so a stored long.MinValue also
            // returns def. Out-of-range values such as 3000000000 return def rather than wrapping.
            long v = Long(o, key, long.MinValue);
            if (v == long.MinValue || v < int.MinValue || v > int.MaxValue) return def;
            return (int)v;
        }

        /// <summary>true/false 또는 숫자(0이 아니면 참).</summary>
        public static bool Bool(Dictionary<string, object> o, string key, bool def)
        {
            object v = Get(o, key);
            // Any other kind, including the strings "true" and "false", gives def.
            if (v is bool) return (bool)v;
            if (v is long) return (long)v != 0;
            if (v is int) return (int)v != 0;
            if (v is double) return (double)v != 0;
            return def;
        }

        public static string Stringify(object v)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        static void Write(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            // Strings are tested before IEnumerable, because a string is also an enumerable of
            // chars and would otherwise be written as an array.
            string s = v as string;
            if (s != null) { WriteString(sb, s); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            if (v is double || v is float)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // JSON has no literal for NaN or infinity, so they become null. "R" prints a whole
                // double such as 2.0 as "2", which reads back as the long 2.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            // Invariant culture keeps '.' as the decimal point for decimal whatever the machine's
            // locale.
            if (v is int || v is long || v is short || v is byte || v is uint || v is ulong || v is decimal)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
                return;
            }
            // Dictionaries are checked before the generic IEnumerable branch, because IDictionary
            // is itself enumerable.
            IDictionary dict = v as IDictionary;
            if (dict != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in dict)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Any key type is accepted and written in its invariant string form.
                    WriteString(sb, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            IEnumerable list = v as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
                return;
            }
            // Anything else, such as a char or a DateTime, is written as a quoted string of its
            // invariant text.
            WriteString(sb, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        static void WriteString(StringBuilder sb, string s)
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
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---------- 읽기 ----------

        static void SkipWs(string t, ref int i)
        {
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t' || t[i] == '\r' || t[i] == '\n' || t[i] == '\uFEFF')) i++;
        }

        static FormatException Bad(int i)
        {
            // The position in the message is the index where reading stopped. ParseObject catches
            // this exception type and turns it into null.
            return new FormatException("JSON 형식 오류 (" + i.ToString(CultureInfo.InvariantCulture) + ")");
        }

        static object ParseValue(string t, ref int i)
        {
            SkipWs(t, ref i);
            if (i >= t.Length) throw Bad(i);
            char c = t[i];
            if (c == '{')
            {
                Dictionary<string, object> o = NewObj();
                i++;
                SkipWs(t, ref i);
                // An empty object is handled before the loop, because the loop requires a key.
                // After a comma a quote must follow, so "{\"a\":1,}" fails.
                if (i < t.Length && t[i] == '}') { i++; return o; }
                while (true)
                {
                    SkipWs(t, ref i);
                    if (i >= t.Length || t[i] != '"') throw Bad(i);
                    string k = ParseString(t, ref i);
                    SkipWs(t, ref i);
                    if (i >= t.Length || t[i] != ':') throw Bad(i);
                    i++;
                    // A repeated key keeps its last value.
                    o[k] = ParseValue(t, ref i);
                    SkipWs(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    if (i < t.Length && t[i] == '}') { i++; return o; }
                    throw Bad(i);
                }
            }
            if (c == '[')
            {
                List<object> list = new List<object>();
                i++;
                SkipWs(t, ref i);
                // As with objects, "[]" returns here. "[1,]" fails because ']' then reaches
                // ParseNumber as an empty number.
                if (i < t.Length && t[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ParseValue(t, ref i));
                    SkipWs(t, ref i);
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    if (i < t.Length && t[i] == ']') { i++; return list; }
                    throw Bad(i);
                }
            }
            if (c == '"') return ParseString(t, ref i);
            // Only the letters are compared, case-sensitively. Text glued on after them, as in
            // "trueX", is rejected by the caller's check for ',', '}', ']' or end of text.
            if (Word(t, ref i, "true")) return true;
            if (Word(t, ref i, "false")) return false;
            if (Word(t, ref i, "null")) return null;
            // Any other first character goes to ParseNumber, which throws when nothing number-like
            // follows.
            return ParseNumber(t, ref i);
        }

        static bool Word(string t, ref int i, string w)
        {
            if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static object ParseNumber(string t, ref int i)
        {
            int start = i;
            bool whole = true;
            if (i < t.Length && t[i] == '-') i++;
            // The loop collects digits, signs, dots and exponent letters loosely, and TryParse
            // below decides what is valid. For example, "1-2" is collected but fails both parses.
            while (i < t.Length && ((t[i] >= '0' && t[i] <= '9') || t[i] == '.' || t[i] == 'e' || t[i] == 'E' || t[i] == '+' || t[i] == '-'))
            {
                if (t[i] == '.' || t[i] == 'e' || t[i] == 'E') whole = false;
                i++;
            }
            string s = t.Substring(start, i - start);
            long l;
            // Whole numbers that overflow long fall through to double, so "99999999999999999999"
            // becomes 1e20. A leading '+' is accepted, so "+5" gives 5.
            if (whole && long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            if (s.Length > 0 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw Bad(start);
        }

        static string ParseString(string t, ref int i)
        {
            // Callers call this only when t[i] is the opening quote.
            i++; // 여는 따옴표
            StringBuilder sb = new StringBuilder();
            while (i < t.Length)
            {
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= t.Length) break;
                char e = t[i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        int code;
                        // Exactly four hex digits must follow. A surrogate pair arrives as two
                        // escapes, and each is appended as one char, so the pair is rebuilt in
                        // order.
                        if (i + 4 > t.Length || !int.TryParse(t.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw Bad(i);
                        sb.Append((char)code);
                        i += 4;
                        break;
                    // Unknown escapes such as \x are format errors.
                    default: throw Bad(i);
                }
            }
            // Reached when the text ends before the closing quote, including a backslash as the
            // last character.
            throw Bad(i);
        }
    }
}
