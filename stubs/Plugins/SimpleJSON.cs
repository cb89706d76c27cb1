// Replacement for the SimpleJSON plug-in, written from the project's calls: JSON nodes for objects,
// arrays and values, a parser, and text (de)serialisation. A missing key or index reads as null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SimpleJSON
{
    public abstract class JSONNode
    {
        public virtual JSONNode this[string key] { get { return null; } set { } }
        public virtual JSONNode this[int index] { get { return null; } }
        public virtual string Value { get { return string.Empty; } }
        public virtual int Count { get { return 0; } }
        public virtual IEnumerable<JSONNode> Childs { get { yield break; } }

        public int AsInt { get { int v; return int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int)AsDouble; } }
        public long AsLong { get { long v; return long.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (long)AsDouble; } }
        public ulong AsUlong { get { ulong v; return ulong.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0UL; } }
        public float AsFloat { get { return (float)AsDouble; } }
        public double AsDouble { get { double v; return double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0.0; } }
        public JSONArray AsArray { get { return this as JSONArray; } }

        public virtual void Add(string key, JSONNode item) { }
        public virtual void Add(JSONNode item) { Add(null, item); }

        public abstract void ToString(ref StringBuilder sb);

        public override string ToString()
        {
            var sb = new StringBuilder();
            ToString(ref sb);
            return sb.ToString();
        }

        /// <summary>
        /// Writes the JSON text as UTF-8, while the plug-in's SaveToStream writes its own binary
        /// form through a BinaryWriter, so streams written by the two cannot be read by each other.
        /// </summary>
        public void SaveToStream(Stream stream)
        {
            var bytes = Encoding.UTF8.GetBytes(ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads the whole stream as UTF-8 JSON text and leaves the stream open (leaveOpen is
        /// true), whereas the plug-in reads its binary form through a BinaryReader that it
        /// disposes, which also closes the stream.
        /// </summary>
        public static JSONNode LoadFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
                return JSON.Parse(reader.ReadToEnd());
        }

        public static implicit operator JSONNode(string s) { return s == null ? null : new JSONData(s); }
        public static implicit operator string(JSONNode node) { return node == null ? null : node.Value; }

        internal static void Quote(StringBuilder sb, string s)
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
                    default:
                        if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    public class JSONClass : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        readonly List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();

        int IndexOf(string key)
        {
            return items.FindIndex(kv => kv.Key == key);
        }

        public override JSONNode this[string key]
        {
            get { int i = IndexOf(key); return i < 0 ? null : items[i].Value; }
            set { Add(key, value); }
        }

        public override JSONNode this[int index]
        {
            get { return index >= 0 && index < items.Count ? items[index].Value : null; }
        }

        public override int Count { get { return items.Count; } }

        public override IEnumerable<JSONNode> Childs
        {
            get { foreach (var kv in items) yield return kv.Value; }
        }

        /// <summary>Sets the key, replacing an existing value.</summary>
        public override void Add(string key, JSONNode item)
        {
            var kv = new KeyValuePair<string, JSONNode>(key, item);
            int i = IndexOf(key);
            if (i < 0) items.Add(kv);
            else items[i] = kv;
        }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override void ToString(ref StringBuilder sb)
        {
            sb.Append('{');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Quote(sb, items[i].Key);
                sb.Append(':');
                if (items[i].Value == null) sb.Append("null");
                else items[i].Value.ToString(ref sb);
            }
            sb.Append('}');
        }
    }

    public class JSONArray : JSONNode, IEnumerable<JSONNode>
    {
        readonly List<JSONNode> items = new List<JSONNode>();

        public override JSONNode this[int index]
        {
            get { return index >= 0 && index < items.Count ? items[index] : null; }
        }

        public override int Count { get { return items.Count; } }
        public override IEnumerable<JSONNode> Childs { get { return items; } }

        public override void Add(string key, JSONNode item) { items.Add(item); }

        public IEnumerator<JSONNode> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public override void ToString(ref StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                if (items[i] == null) sb.Append("null");
                else items[i].ToString(ref sb);
            }
            sb.Append(']');
        }
    }

    /// <summary>A string, number or boolean; only strings are quoted in the text form.</summary>
    public class JSONData : JSONNode
    {
        readonly string value;
        readonly bool quoted;

        public JSONData(string value) { this.value = value; quoted = true; }
        public JSONData(int value) : this(value.ToString(CultureInfo.InvariantCulture), false) { }
        public JSONData(long value) : this(value.ToString(CultureInfo.InvariantCulture), false) { }
        public JSONData(ulong value) : this(value.ToString(CultureInfo.InvariantCulture), false) { }
        public JSONData(float value) : this(value.ToString("R", CultureInfo.InvariantCulture), false) { }
        public JSONData(bool value) : this(value ? "true" : "false", false) { }

        internal JSONData(string value, bool quoted) { this.value = value; this.quoted = quoted; }

        public override string Value { get { return value; } }

        public override void ToString(ref StringBuilder sb)
        {
            if (quoted) Quote(sb, value);
            else sb.Append(value);
        }
    }

    public static class JSON
    {
        public static JSONNode Parse(string text)
        {
            int pos = 0;
            var node = ParseValue(text, ref pos);
            SkipSpace(text, ref pos);
            if (pos != text.Length) throw new FormatException("JSON: unexpected text at " + pos);
            return node;
        }

        public static JSONClass FromDictionary(Dictionary<string, object> dict)
        {
            var json = new JSONClass();
            foreach (var kv in dict)
            {
                object v = kv.Value;
                if (v == null) json[kv.Key] = null;
                else if (v is JSONNode n) json[kv.Key] = n;
                else if (v is bool b) json[kv.Key] = new JSONData(b);
                else if (v is int || v is long || v is float || v is double) json[kv.Key] = new JSONData(Convert.ToString(v, CultureInfo.InvariantCulture), false);
                else json[kv.Key] = v.ToString();
            }
            return json;
        }

        public static JSONClass FromDictionary(Dictionary<string, string> dict)
        {
            var json = new JSONClass();
            foreach (var kv in dict) json[kv.Key] = kv.Value;
            return json;
        }

        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        static JSONNode ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw new FormatException("JSON: unexpected end");
            char c = s[pos];
            if (c == '{')
            {
                var obj = new JSONClass();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == '}') { pos++; return obj; }
                while (true)
                {
                    SkipSpace(s, ref pos);
                    string key = ParseString(s, ref pos);
                    SkipSpace(s, ref pos);
                    Expect(s, ref pos, ':');
                    obj.Add(key, ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, '}');
                    return obj;
                }
            }
            if (c == '[')
            {
                var arr = new JSONArray();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ']') { pos++; return arr; }
                while (true)
                {
                    arr.Add(ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                    Expect(s, ref pos, ']');
                    return arr;
                }
            }
            if (c == '"') return new JSONData(ParseString(s, ref pos));
            int start = pos;
            while (pos < s.Length && "+-.0123456789eEtruefalsn".IndexOf(s[pos]) >= 0) pos++;
            string word = s.Substring(start, pos - start);
            if (word == "null") return null;
            double d;
            if (word == "true" || word == "false" || double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return new JSONData(word, false);
            throw new FormatException("JSON: unexpected text at " + start);
        }

        static void Expect(string s, ref int pos, char c)
        {
            if (pos >= s.Length || s[pos] != c) throw new FormatException("JSON: expected '" + c + "' at " + pos);
            pos++;
        }

        static string ParseString(string s, ref int pos)
        {
            Expect(s, ref pos, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (pos >= s.Length) throw new FormatException("JSON: unterminated string");
                char c = s[pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                char e = s[pos++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)Convert.ToInt32(s.Substring(pos, 4), 16)); pos += 4; break;
                    default: sb.Append(e); break;
                }
            }
        }
    }
}
