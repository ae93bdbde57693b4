/*
 * Parses HTML text into an in-memory tree of element and text nodes, and searches that tree.
 * HtmlParser.Parse reads the string once, moving a cursor pos held in a field that its helper
 * methods advance, and keeps a stack of open elements. Text and new elements go under the top of
 * the stack, or into the document's root nodes when the stack is empty. Parse resets html and pos
 * on each call, so one parser can be reused, one parse at a time. On the finished tree, FindByName
 * searches recursively by tag name, and FindByAttributeNameValue filters a single level by
 * attribute.
 */
namespace DORLAVIO.Html {
  using System;
  using System.Collections.Generic;
  using System.Net;

  /// <summary>
  /// An empty base type, so one collection can hold both elements and text; callers tell them apart
  /// with "as".
  /// </summary>
  public abstract class HtmlNode {
  }

  public class HtmlText : HtmlNode {
    /// <summary>
    /// Entity-decoded for ordinary text, but kept as written inside style and script.
    /// </summary>
    string text;
    public HtmlText(string text) {
      this.text = text;
    }
    public string Text {
      get { return text; }
    }
  }

  public class HtmlAttribute {
    string name;
    string value;
    public HtmlAttribute(string name, string value) {
      this.name = name;
      this.value = value;
    }
    public string Name {
      get { return name; }
    }
    public string Value {
      get { return value; }
    }
  }

  public class HtmlElement : HtmlNode {
    string name;
    /// <summary>
    /// Kept in the order written, duplicates included.
    /// </summary>
    List<HtmlAttribute> attributes = new List<HtmlAttribute>();
    HtmlNodeCollection nodes = new HtmlNodeCollection();
    public HtmlElement(string name) {
      this.name = name;
    }
    public string Name {
      get { return name; }
    }
    public List<HtmlAttribute> Attributes {
      get { return attributes; }
    }
    public HtmlNodeCollection Nodes {
      get { return nodes; }
    }
    public bool HasChildNodes {
      get { return nodes.Count > 0; }
    }
    /// <summary>
    /// The value of the named attribute (names in any case), or null when it is not there.
    /// </summary>
    public string GetAttribute(string attributeName) {
      // The first match wins, so in <a x=1 X=2> GetAttribute("x") returns "1".
      foreach (HtmlAttribute a in attributes)
        if (string.Compare (a.Name, attributeName, StringComparison.OrdinalIgnoreCase) == 0)
          return a.Value;
      return null;
    }
  }

  public class HtmlNodeCollection : List<HtmlNode> {
    /// <summary>
    /// Every element of that tag name (in any case) among these nodes and all their descendants,
    /// in document order.
    /// </summary>
    public HtmlNodeCollection FindByName(string name) {
      HtmlNodeCollection found = new HtmlNodeCollection();
      foreach (HtmlNode node in this) {
        HtmlElement el = node as HtmlElement;
        if (el == null)
          continue;
        if (string.Compare (el.Name, name, StringComparison.OrdinalIgnoreCase) == 0)
          found.Add (el);
        // Matches are searched below as well, so nested matches all appear, each parent before its
        // children.
        found.AddRange (el.Nodes.FindByName (name));
      }
      return found;
    }
    /// <summary>
    /// The elements of this collection whose attribute of that name has that value, both
    /// compared without regard to case. Descendants are not searched.
    /// </summary>
    public HtmlNodeCollection FindByAttributeNameValue(string attributeName, string attributeValue) {
      HtmlNodeCollection found = new HtmlNodeCollection();
      foreach (HtmlNode node in this) {
        HtmlElement el = node as HtmlElement;
        // A missing attribute gives null, and string.Compare treats two nulls as equal, so a null
        // attributeValue selects the elements that lack the attribute.
        if (el != null && string.Compare (el.GetAttribute (attributeName), attributeValue, StringComparison.OrdinalIgnoreCase) == 0)
          found.Add (el);
      }
      return found;
    }
  }

  public class HtmlDocument {
    HtmlNodeCollection nodes = new HtmlNodeCollection();
    public HtmlNodeCollection Nodes {
      get { return nodes; }
    }
    public HtmlNodeCollection FindByName(string name) {
      return nodes.FindByName (name);
    }
  }

  /// <summary>
  /// Reads HTML into a tree of elements and text. Comments, the doctype and processing
  /// instructions are skipped; void elements and "/&gt;" take no children; an end tag closes the
  /// nearest open element of its name, and elements still open at the end are closed there. The
  /// text of &lt;style&gt; and &lt;script&gt; is kept as written, comments included.
  /// </summary>
  public class HtmlParser {
    /// <summary>
    /// These elements are never pushed onto the open stack, so an end tag such as &lt;/br&gt; finds
    /// no match and is ignored.
    /// </summary>
    static readonly string[] voidElements = { "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr" };
    /// <summary>
    /// The content of these elements is taken as raw text up to the first "&lt;/" plus the name, in
    /// any case.
    /// </summary>
    static readonly string[] rawElements = { "style", "script" };

    string html;
    int pos;

    public HtmlDocument Parse(string content) {
      html = content;
      pos = 0;
      HtmlDocument doc = new HtmlDocument();
      List<HtmlElement> open = new List<HtmlElement>();
      while (pos < html.Length) {
        // Recomputed on each pass because the stack changes as tags open and close.
        HtmlNodeCollection target = open.Count > 0 ? open[open.Count - 1].Nodes : doc.Nodes;
        int lt = html.IndexOf ('<', pos);
        if (lt < 0)
          lt = html.Length;
        if (lt > pos) {
          // Runs of text between tags, whitespace-only ones included, become text nodes after
          // entity decoding.
          target.Add (new HtmlText (WebUtility.HtmlDecode (html.Substring (pos, lt - pos))));
          pos = lt;
          continue;
        }
        // The comment form is tried before "<!", so <!-- a > b --> ends at "-->" and not at the
        // ">" inside it.
        if (Skip ("<!--", "-->") || Skip ("<!", ">") || Skip ("<?", ">"))
          continue;
        if (pos + 1 < html.Length && html[pos + 1] == '/') {
          pos += 2;
          string endName = ReadName();
          SkipTo (">");
          // Searches from the innermost open element outward. With div and p open, </div> closes
          // both, and an end tag matching nothing open changes nothing.
          for (int i = open.Count - 1; i >= 0; i--)
            if (string.Compare (open[i].Name, endName, StringComparison.OrdinalIgnoreCase) == 0) {
              open.RemoveRange (i, open.Count - i);
              break;
            }
          continue;
        }
        pos++;
        string name = ReadName();
        // A "<" not followed by a name character, as in "a < b", is kept as literal text; pos is
        // already past it.
        if (name.Length == 0) {
          target.Add (new HtmlText ("<"));
          continue;
        }
        HtmlElement el = new HtmlElement (name);
        // The element is attached before its attributes are read, so it stays in the tree even if
        // the input ends inside the tag.
        target.Add (el);
        bool selfClosed = ReadAttributes (el);
        // The lists are lower case, so the name is lowered for the lookups.
        string lower = name.ToLowerInvariant();
        if (selfClosed || Array.IndexOf (voidElements, lower) >= 0)
          continue;
        if (Array.IndexOf (rawElements, lower) >= 0) {
          int end = html.IndexOf ("</" + lower, pos, StringComparison.OrdinalIgnoreCase);
          if (end < 0)
            end = html.Length;
          // An empty style or script element gets no text child.
          if (end > pos)
            el.Nodes.Add (new HtmlText (html.Substring (pos, end - pos)));
          pos = end;
          // Moves pos past the ">" of the closing tag.
          if (pos < html.Length)
            SkipTo (">");
          continue;
        }
        open.Add (el);
      }
      return doc;
    }

    bool Skip(string start, string end) {
      // Near the end of the input, fewer characters remain than start has, so the compare is
      // nonzero and pos stays unchanged.
      if (string.CompareOrdinal (html, pos, start, 0, start.Length) != 0)
        return false;
      pos += start.Length;
      SkipTo (end);
      return true;
    }

    void SkipTo(string end) {
      int i = html.IndexOf (end, pos, StringComparison.Ordinal);
      // An unterminated construct moves pos to the end, consuming the rest of the input.
      pos = i < 0 ? html.Length : i + end.Length;
    }

    string ReadName() {
      int start = pos;
      // Stops at the first character that is not a letter, digit, '-', '_' or ':', and returns ""
      // when there is none.
      while (pos < html.Length && (char.IsLetterOrDigit (html[pos]) || html[pos] == '-' || html[pos] == '_' || html[pos] == ':'))
        pos++;
      return html.Substring (start, pos - start);
    }

    void SkipSpace() {
      while (pos < html.Length && char.IsWhiteSpace (html[pos]))
        pos++;
    }

    /// <summary>
    /// Reads name, name=value, name="value" and name='value' up to the tag's end; true when the
    /// tag ends with "/&gt;".
    /// </summary>
    bool ReadAttributes(HtmlElement el) {
      while (true) {
        SkipSpace();
        if (pos >= html.Length)
          return false;
        if (html[pos] == '>') {
          pos++;
          return false;
        }
        if (string.CompareOrdinal (html, pos, "/>", 0, 2) == 0) {
          pos += 2;
          return true;
        }
        int start = pos;
        while (pos < html.Length && !char.IsWhiteSpace (html[pos]) && html[pos] != '=' && html[pos] != '>' && string.CompareOrdinal (html, pos, "/>", 0, 2) != 0)
          pos++;
        // When no name character was read, for example at a stray '=', one character is skipped so
        // the loop always advances.
        if (pos == start) {
          pos++;
          continue;
        }
        string name = html.Substring (start, pos - start);
        string value = "";
        SkipSpace();
        if (pos < html.Length && html[pos] == '=') {
          pos++;
          SkipSpace();
          // '\0' stands in when '=' is the last character of the input.
          char q = pos < html.Length ? html[pos] : '\0';
          if (q == '"' || q == '\'') {
            // No escapes are handled: the value runs to the next matching quote, or to the end of
            // the input if there is none.
            int end = html.IndexOf (q, pos + 1);
            if (end < 0)
              end = html.Length;
            value = html.Substring (pos + 1, end - pos - 1);
            // Math.Min keeps pos at the input's length when the closing quote was missing.
            pos = Math.Min (end + 1, html.Length);
          } else {
            start = pos;
            // Unlike the name loop, this does not stop at "/>", so in <a b=c/> the value is "c/"
            // and the tag does not count as self-closing.
            while (pos < html.Length && !char.IsWhiteSpace (html[pos]) && html[pos] != '>')
              pos++;
            value = html.Substring (start, pos - start);
          }
        }
        // An attribute written without "=" gets an empty value.
        el.Attributes.Add (new HtmlAttribute (name, WebUtility.HtmlDecode (value)));
      }
    }
  }
}
