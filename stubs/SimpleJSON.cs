// Stand-in for SimpleJSON (Bunny83's single-file JSON library, namespace SimpleJSON), NOT the real library.
// Written from AI-Phone's call sites: only the members the program uses, with the real library's behaviour
// that the code relies on:
//  - a missing key gives a "lazy" node that compares == null (operator overload) but is a real object
//    (so `?.` does not stop at it); its Value is "" and its Count 0; assigning into it creates the objects;
//  - a JSON null also compares == null; its Value is "null";
//  - a JSON bool's Value is "True"/"False" (bool.ToString()), while ToString() writes true/false;
//  - Parse accepts `//` line comments, and Parse("") gives an empty string node (ToString() == "\"\"").
// Unlike the real library, Parse is strict otherwise: invalid JSON throws a FormatException.
// The program adds its own members to JSONNode in another file (hence `partial`).
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace SimpleJSON
{
    public abstract partial class JSONNode
    {
        // ---- access (defaults for nodes that hold no children) ----
        public virtual JSONNode this[string key] { get => new JSONLazyCreator(this, key); set { } }
        public virtual JSONNode this[int index] { get => new JSONLazyCreator(this, null); set { } }
        public virtual int Count => 0;
        public virtual string Value { get => ""; set { } }
        public virtual void Add(string key, JSONNode item) { }
        public void Add(JSONNode item) => Add(null, item);

        public virtual double AsDouble =>
            double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0.0;
        public virtual int AsInt => (int)AsDouble;
        public virtual float AsFloat => (float)AsDouble;
        /// <summary>
        /// A value that neither parses as a bool nor is empty gives false here; the real library
        /// gives true for it, so a number such as 1 or 0 reads as true there but false here.
        /// </summary>
        public virtual bool AsBool => bool.TryParse(Value, out bool v) && v;

        // ---- null rules and conversions ----
        private static bool IsNullish(object o) => o is null || o is JSONNull || o is JSONLazyCreator;

        public static bool operator ==(JSONNode a, object b) =>
            ReferenceEquals(a, b) || (IsNullish(a) && IsNullish(b));
        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => IsNullish(this) ? 0 : RuntimeHelpers.GetHashCode(this);

        public static implicit operator string(JSONNode node) => node == null ? null : node.Value;
        public static implicit operator JSONNode(string s) => s == null ? new JSONNull() : new JSONString(s);

        // What a container stores for a C# null or a lazy node: a JSON null.
        internal static JSONNode Stored(JSONNode item) => item is null || item is JSONLazyCreator ? new JSONNull() : item;

        // ---- text ----
        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        internal abstract void Write(StringBuilder sb);

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                int e = "\"\\\n\r\t\b\f".IndexOf(c);
                if (e >= 0) sb.Append('\\').Append("\"\\nrtbf"[e]);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("X4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        public static JSONNode Parse(string json)
        {
            var p = new Parser(json ?? "");
            p.SkipSpace();
            if (p.AtEnd) return new JSONString("");
            JSONNode node = p.ParseValue();
            p.SkipSpace();
            if (!p.AtEnd) throw p.Error("unexpected text after the JSON value");
            return node;
        }

        private sealed class Parser
        {
            private readonly string s;
            private int i;
            public Parser(string text) => s = text;
            public bool AtEnd => i >= s.Length;
            public FormatException Error(string what) => new FormatException($"JSON parse error at {i}: {what}");

            public void SkipSpace()
            {
                while (i < s.Length)
                {
                    if (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF') i++;
                    else if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '/')
                        while (i < s.Length && s[i] != '\n') i++;
                    else break;
                }
            }

            private void Expect(char c) { if (!Next(c)) throw Error($"'{c}' expected"); }

            // True (and consumed) if the next character is c.
            private bool Next(char c)
            {
                SkipSpace();
                if (AtEnd || s[i] != c) return false;
                i++;
                return true;
            }

            public JSONNode ParseValue()
            {
                SkipSpace();
                if (AtEnd) throw Error("value expected");
                char c = s[i];
                if (c == '{')
                {
                    i++;
                    var obj = new JSONObject();
                    if (Next('}')) return obj;
                    do
                    {
                        SkipSpace();
                        if (AtEnd || s[i] != '"') throw Error("key string expected");
                        string key = ParseString();
                        Expect(':');
                        obj[key] = ParseValue();
                    } while (Next(','));
                    Expect('}');
                    return obj;
                }
                if (c == '[')
                {
                    i++;
                    var arr = new JSONArray();
                    if (Next(']')) return arr;
                    do arr.Add(ParseValue()); while (Next(','));
                    Expect(']');
                    return arr;
                }
                if (c == '"') return new JSONString(ParseString());
                if (c == '-' || char.IsAsciiDigit(c))
                {
                    int start = i;
                    while (i < s.Length && "+-.eE0123456789".IndexOf(s[i]) >= 0) i++;
                    if (!double.TryParse(s.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        throw Error("bad number");
                    return new JSONNumber(d);
                }
                if (Word("true")) return new JSONBool(true);
                if (Word("false")) return new JSONBool(false);
                if (Word("null")) return new JSONNull();
                throw Error($"unexpected character '{c}'");
            }

            private bool Word(string w)
            {
                if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
                i += w.Length;
                return true;
            }

            private string ParseString()
            {
                i++; // opening quote
                var sb = new StringBuilder();
                while (true)
                {
                    if (AtEnd) throw Error("unterminated string");
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (AtEnd) throw Error("unterminated string");
                    char e = s[i++];
                    int k = "\"\\/nrtbf".IndexOf(e);
                    if (k >= 0) sb.Append("\"\\/\n\r\t\b\f"[k]);
                    else if (e == 'u' && i + 4 <= s.Length
                        && int.TryParse(s.AsSpan(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                    { sb.Append((char)code); i += 4; }
                    else throw Error($"bad escape '\\{e}'");
                }
            }
        }
    }

    public class JSONObject : JSONNode
    {
        private readonly Dictionary<string, JSONNode> dict = new Dictionary<string, JSONNode>();

        public override JSONNode this[string key]
        {
            // A null key gives a lazy node here, where the real library's dictionary lookup throws
            // ArgumentNullException.
            get => key != null && dict.TryGetValue(key, out JSONNode v) ? v : new JSONLazyCreator(this, key);
            set => Add(key, value);
        }

        // By position, in insertion order.
        public override JSONNode this[int index]
        {
            get
            {
                // An index out of range gives a lazy node here; the real library returns a plain
                // null, at which ?. would stop.
                if (index < 0 || index >= dict.Count) return new JSONLazyCreator(this, null);
                foreach (var kv in dict) if (index-- == 0) return kv.Value;
                return null;
            }
            set
            {
                if (index < 0 || index >= dict.Count) return;
                foreach (var kv in dict) if (index-- == 0) { dict[kv.Key] = Stored(value); return; }
            }
        }

        public override int Count => dict.Count;

        // Adds or replaces; a null key gets a fresh unique key.
        public override void Add(string key, JSONNode item) => dict[key ?? Guid.NewGuid().ToString()] = Stored(item);

        internal override void Write(StringBuilder sb)
        {
            sb.Append('{');
            bool first = true;
            foreach (var kv in dict)
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, kv.Key);
                sb.Append(':');
                kv.Value.Write(sb);
            }
            sb.Append('}');
        }
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> list = new List<JSONNode>();

        // A string key on an array: get gives a lazy node, set appends.
        public override JSONNode this[string key] { get => new JSONLazyCreator(this, null); set => Add(value); }

        public override JSONNode this[int index]
        {
            get => index >= 0 && index < list.Count ? list[index] : new JSONLazyCreator(this, null);
            set
            {
                if (index >= 0 && index < list.Count) list[index] = Stored(value);
                else Add(value);
            }
        }

        public override int Count => list.Count;
        public override void Add(string key, JSONNode item) => list.Add(Stored(item));

        internal override void Write(StringBuilder sb)
        {
            sb.Append('[');
            for (int n = 0; n < list.Count; n++)
            {
                if (n > 0) sb.Append(',');
                list[n].Write(sb);
            }
            sb.Append(']');
        }
    }

    public class JSONString : JSONNode
    {
        private string data;
        public JSONString(string value) => data = value ?? "";
        public override string Value { get => data; set => data = value ?? ""; }
        internal override void Write(StringBuilder sb) => WriteString(sb, data);
    }

    public class JSONNumber : JSONNode
    {
        private double data;
        public JSONNumber(double value) => data = value;
        public override string Value
        {
            get => data.ToString("R", CultureInfo.InvariantCulture);
            set { if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) data = v; }
        }
        public override double AsDouble => data;
        internal override void Write(StringBuilder sb) => sb.Append(Value);
    }

    public class JSONBool : JSONNode
    {
        private bool data;
        public JSONBool(bool value) => data = value;
        // "True"/"False", as the real library gives (bool.ToString()).
        public override string Value { get => data.ToString(); set { if (bool.TryParse(value, out bool v)) data = v; } }
        public override bool AsBool => data;
        public override double AsDouble => data ? 1 : 0;
        internal override void Write(StringBuilder sb) => sb.Append(data ? "true" : "false");
    }

    public class JSONNull : JSONNode
    {
        public override string Value { get => "null"; set { } }
        public override bool AsBool => false;
        internal override void Write(StringBuilder sb) => sb.Append("null");
    }

    // What a missing key or index gives. Compares == null; assigning into it creates the missing
    // object (or array, for Add / an int index) and puts it into the parent.
    internal class JSONLazyCreator : JSONNode
    {
        private readonly JSONNode parent;
        private readonly string key; // null: append to the parent (an array)

        public JSONLazyCreator(JSONNode parent, string key) => (this.parent, this.key) = (parent, key);

        private T Create<T>(T node) where T : JSONNode
        {
            parent?.Add(key, node);
            return node;
        }

        public override JSONNode this[string k] { get => new JSONLazyCreator(this, k); set => Create(new JSONObject())[k] = value; }
        public override JSONNode this[int index] { get => new JSONLazyCreator(this, null); set => Create(new JSONArray()).Add(value); }
        public override void Add(string k, JSONNode item)
        {
            if (k == null) Create(new JSONArray()).Add(item);
            else Create(new JSONObject()).Add(k, item);
        }

        internal override void Write(StringBuilder sb) => sb.Append("null");
    }
}
