/*
 * A JSON value node whose Kind says which field holds the data: B for booleans, S for strings and
 * for number text, A for array items, and O for object members in their original order. The
 * accessors never throw on a kind mismatch and return null or the given default instead, so
 * chained lookups stay short.
 */
using System.Collections.Generic;
using System.Globalization;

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
    }
}
