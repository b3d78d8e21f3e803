/*
 * Writes JSON text into one builder through chained calls. A flag records whether the next item is
 * the first in its container, which decides if a comma goes before it. Keys and strings are quoted
 * and escaped, and numbers are written in the invariant culture.
 */
using System.Text;

namespace MarcosBodyshop.Shop;

// Builds a small JSON document by hand - every value that goes in goes through the typed
// calls below and is escaped there
internal sealed class Json
{
    private readonly StringBuilder _sb = new();
    private bool _first = true;

    internal Json Open(char c) { Comma(); _sb.Append(c); _first = true; return this; }
    /// <summary>
    /// Clearing the flag makes a sibling after a closed container get its comma.
    /// </summary>
    internal Json Close(char c) { _sb.Append(c); _first = false; return this; }
    /// <summary>
    /// Setting the flag after the colon keeps a comma from going between a key and its value.
    /// </summary>
    internal Json Key(string k) { Comma(); Str(k); _sb.Append(':'); _first = true; return this; }
    internal Json Val(string s) { Comma(); if (s == null) _sb.Append("null"); else Str(s); _first = false; return this; }
    internal Json Val(int n) { Comma(); _sb.Append(n.ToString(System.Globalization.CultureInfo.InvariantCulture)); _first = false; return this; }
    /// <summary>
    /// Three decimals at most, e.g. 1.23456 is written as 1.235 and 2.5 as 2.5.
    /// </summary>
    internal Json Val(float f) { Comma(); _sb.Append(f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)); _first = false; return this; }
    internal Json Val(bool b) { Comma(); _sb.Append(b ? "true" : "false"); _first = false; return this; }

    internal Json Prop(string k, string v) => Key(k).Val(v);
    internal Json Prop(string k, int v) => Key(k).Val(v);
    internal Json Prop(string k, bool v) => Key(k).Val(v);

    private void Comma() { if (!_first) _sb.Append(','); }

    private void Str(string s)
    {
        _sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': _sb.Append("\\\""); break;
                case '\\': _sb.Append("\\\\"); break;
                case '\n': _sb.Append("\\n"); break;
                case '\r': break;
                case '\t': _sb.Append(' '); break;
                default: if (c < 32) _sb.Append("\\u" + ((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture)); else _sb.Append(c); break;
            }
        }
        _sb.Append('"');
    }

    public override string ToString() => _sb.ToString();
}
