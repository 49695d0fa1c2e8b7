// Stand-in for the chat service (see ChatServer.cs): the small XML builder the server writes its
// stanzas with. It decides exactly which elements are self-closed, because the client's parsers
// care (a parsed <query> must never be self-closed; <remove/> must be).
using System.Security;
using System.Text;

namespace Fendelix.Server;

/// <summary>An element to be written: attributes in order, then children (elements, text or raw XML).</summary>
sealed class El
{
    readonly string _name;
    readonly List<KeyValuePair<string, string>> _attrs = new();
    readonly List<object> _children = new();
    bool _open;

    public El(string name, string ns = null)
    {
        _name = name;
        if (ns != null) _attrs.Add(new("xmlns", ns));
    }

    public El A(string name, string value)
    {
        if (value != null) _attrs.Add(new(name, value));
        return this;
    }

    public El Add(El child)
    {
        if (child != null) _children.Add(child);
        return this;
    }

    public El Add(IEnumerable<El> children)
    {
        foreach (var c in children) Add(c);
        return this;
    }

    /// <summary>Adds escaped text; an empty string still keeps the element open (&lt;x&gt;&lt;/x&gt;).</summary>
    public El Text(string text)
    {
        _open = true;
        if (!string.IsNullOrEmpty(text)) _children.Add(text);
        return this;
    }

    /// <summary>Adds ready-made XML (a stored stanza).</summary>
    public El Raw(string xml)
    {
        _open = true;
        _children.Add(new RawXml(xml));
        return this;
    }

    /// <summary>Written as &lt;x&gt;&lt;/x&gt; even with no children.</summary>
    public El Open()
    {
        _open = true;
        return this;
    }

    /// <summary>Writes the start tag only (the server's never-closed stream roots).</summary>
    public string StartTag()
    {
        var sb = new StringBuilder();
        WriteStart(sb);
        sb.Append('>');
        return sb.ToString();
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb);
        return sb.ToString();
    }

    void WriteStart(StringBuilder sb)
    {
        sb.Append('<').Append(_name);
        foreach (var a in _attrs)
            sb.Append(' ').Append(a.Key).Append("=\"").Append(Escape(a.Value)).Append('"');
    }

    void Write(StringBuilder sb)
    {
        WriteStart(sb);
        if (_children.Count == 0 && !_open)
        {
            sb.Append("/>");
            return;
        }
        sb.Append('>');
        foreach (var c in _children)
        {
            switch (c)
            {
                case El e: e.Write(sb); break;
                case RawXml r: sb.Append(r.Xml); break;
                case string s: sb.Append(Escape(s)); break;
            }
        }
        sb.Append("</").Append(_name).Append('>');
    }

    /// <summary>XML-escapes text, dropping characters XML cannot carry (the client's reader checks characters).</summary>
    public static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r') continue;
            if (ch == '\uFFFE' || ch == '\uFFFF') continue;
            sb.Append(ch);
        }
        return SecurityElement.Escape(sb.ToString());
    }

    sealed record RawXml(string Xml);
}
