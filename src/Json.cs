/*
 * A JSON value node whose Kind says which field holds the data: B for booleans, S for strings and
 * for number text, A for array items, and O for object members in their original order. The
 * accessors never throw on a kind mismatch and return null or the given default instead, so
 * chained lookups stay short. Parse reads one JSON text into such a tree.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SydaTia
{
    internal enum JKind { Null, Bool, Num, Str, Arr, Obj }

    /// <summary>
    /// 极简 JSON 节点：按键取值、读字符串、数值和字符串数组。
    /// </summary>
    internal sealed class JNode
    {
        public JKind Kind;
        public bool B;
        public string S;
        public List<JNode> A;
        public List<KeyValuePair<string, JNode>> O;

        /// <summary>
        /// Factories that set Kind together with an empty list, so A or O is never null on nodes
        /// made through them.
        /// </summary>
        public static JNode NewObj() { return new JNode { Kind = JKind.Obj, O = new List<KeyValuePair<string, JNode>>() }; }
        public static JNode NewArr() { return new JNode { Kind = JKind.Arr, A = new List<JNode>() }; }

        public JNode this[string k]
        {
            get
            {
                if (Kind != JKind.Obj) return null;
                // Linear ordinal search over members; if a key repeats, the first one wins.
                for (int i = 0; i < O.Count; i++) if (O[i].Key == k) return O[i].Value;
                return null;
            }
        }
        public string AsStr(string def) { return Kind == JKind.Str ? S : def; }
        public long AsLong(long def)
        {
            if (Kind != JKind.Num) return def;
            long n; if (long.TryParse(S, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            // Integer text is parsed exactly; other numbers are parsed as double and truncated, so
            // "3.9" gives 3 and "1e3" gives 1000.
            double d; if (double.TryParse(S, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
            return def;
        }
        public List<string> AsStrList()
        {
            List<string> r = new List<string>();
            if (Kind != JKind.Arr) return r;
            // Non-string items are skipped, so ["a", 1, "b"] gives "a" and "b".
            foreach (JNode n in A) if (n.Kind == JKind.Str) r.Add(n.S);
            return r;
        }

        /// <summary>
        /// Reads one JSON text into a node tree; malformed text, or anything but white space after
        /// the value, gives null.
        /// </summary>
        public static JNode Parse(string text)
        {
            if (text == null) return null;
            int i = 0;
            JNode n = Value(text, ref i);
            if (n == null) return null;
            Ws(text, ref i);
            return i == text.Length ? n : null;
        }

        private static void Ws(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static JNode Value(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{')
            {
                JNode o = NewObj();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = Str(s, ref i);
                    if (k == null) return null;
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') return null;
                    i++;
                    JNode v = Value(s, ref i);
                    if (v == null) return null;
                    o.O.Add(new KeyValuePair<string, JNode>(k, v));
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return o; }
                    return null;
                }
            }
            if (c == '[')
            {
                JNode a = NewArr();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    JNode v = Value(s, ref i);
                    if (v == null) return null;
                    a.A.Add(v);
                    Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return a; }
                    return null;
                }
            }
            if (c == '"')
            {
                string str = Str(s, ref i);
                return str == null ? null : new JNode { Kind = JKind.Str, S = str };
            }
            if (Word(s, ref i, "true")) return new JNode { Kind = JKind.Bool, B = true };
            if (Word(s, ref i, "false")) return new JNode { Kind = JKind.Bool, B = false };
            if (Word(s, ref i, "null")) return new JNode { Kind = JKind.Null };
            // Numbers keep their text: an optional minus, integer digits without a leading zero,
            // then an optional fraction and exponent.
            int st = i;
            if (i < s.Length && s[i] == '-') i++;
            if (i < s.Length && s[i] == '0') i++;
            else if (!Digits(s, ref i)) return null;
            if (i < s.Length && s[i] == '.') { i++; if (!Digits(s, ref i)) return null; }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                if (!Digits(s, ref i)) return null;
            }
            return new JNode { Kind = JKind.Num, S = s.Substring(st, i - st) };
        }

        private static bool Digits(string s, ref int i)
        {
            int st = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            return i > st;
        }

        private static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        /// <summary>
        /// Reads a quoted string at i with every JSON escape; a raw control character, a bad
        /// escape or a missing closing quote gives null.
        /// </summary>
        private static string Str(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return null;
            i++;
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c < ' ') return null;
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) return null;
                char e = s[i++];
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
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) return null;
                        sb.Append((char)code);
                        i += 4;
                        break;
                    default: return null;
                }
            }
            return null;
        }
    }
}
