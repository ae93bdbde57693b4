/*
 * Turns style-sheet text into a tree of objects, and writes selectors and terms back out as text.
 * CSSParser reads the text once with a single cursor, pos, shared by all its Read methods: each
 * starts at pos and leaves it just past what it read. ParseText calls ReadRuleSet, which calls
 * ReadSelector and ReadDeclaration, then down through ReadExpression and ReadTerm, and a function
 * term recurses into ReadExpression. The result is a CSSDocument of RuleSets, each holding
 * Selectors made of SimpleSelectors and Declarations made of Terms. Any error throws FatalError
 * carrying the cursor offset, and ParseText then returns nothing.
 */
namespace DORLAVIO.CSS {
  using System;
  using System.Collections.Generic;
  using System.Text;

  public enum ValueType { Keyword, Hex, Unit }

  /// <summary>
  /// The CSS units. The names read as the units in lower case; Percent stands for "%".
  /// </summary>
  public enum Unit { Percent, PX, EM, EX, CM, MM, IN, PT, PC, DEG, RAD, GRAD, MS, S, HZ, KHZ }

  public enum TermType { Number, Hex, String, Url, Function, Keyword }

  public class CSSDocument {
    List<RuleSet> ruleSets = new List<RuleSet>();
    public List<RuleSet> RuleSets {
      get { return ruleSets; }
    }
  }

  public class RuleSet {
    List<Selector> selectors = new List<Selector>();
    List<Declaration> declarations = new List<Declaration>();
    public List<Selector> Selectors {
      get { return selectors; }
    }
    public List<Declaration> Declarations {
      get { return declarations; }
    }
  }

  public class Selector {
    List<SimpleSelector> simpleSelectors = new List<SimpleSelector>();
    public List<SimpleSelector> SimpleSelectors {
      get { return simpleSelectors; }
    }
    /// <summary>
    /// Joins the parts with no separator of its own, because each SimpleSelector writes its own
    /// combinator, so "div &gt; p.x" comes back as "div &gt; p.x".
    /// </summary>
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      foreach (SimpleSelector ss in simpleSelectors)
        sb.Append (ss.ToString());
      return sb.ToString();
    }
  }

  /// <summary>
  /// One compound part of a selector, such as "div#main.wide:hover", with the combinator that
  /// joins it to the part before it (' ' for a descendant, '>', '+' or '~').
  /// </summary>
  public class SimpleSelector {
    public char? Combinator;
    public string ElementName;
    public string ID;
    public List<string> Classes = new List<string>();
    public List<string> Attributes = new List<string>();
    public string Pseudo;
    public override string ToString() {
      StringBuilder sb = new StringBuilder();
      // A null combinator marks the first part. A descendant combinator prints as one space and
      // any other between spaces, so '>' before "p" gives " > p".
      if (Combinator.HasValue)
        sb.Append (Combinator.Value == ' ' ? " " : " " + Combinator.Value + " ");
      sb.Append (ElementName);
      if (ID != null)
        sb.Append ("#").Append (ID);
      foreach (string c in Classes)
        sb.Append (".").Append (c);
      foreach (string a in Attributes)
        sb.Append ("[").Append (a).Append ("]");
      // Pseudo keeps a second colon when one was read, so "::before" is stored as ":before" and
      // written back with both colons.
      if (Pseudo != null)
        sb.Append (":").Append (Pseudo);
      return sb.ToString();
    }
  }

  public class Declaration {
    string name;
    Expression expression = new Expression();
    public string Name {
      get { return name; }
      set { name = value; }
    }
    public Expression Expression {
      get { return expression; }
      set { expression = value; }
    }
  }

  /// <summary>
  /// Value holds a number's digits with its sign and without its unit, a hex colour's digits
  /// without '#', a string's text without quotes, a url's address, or a function's name.
  /// Seperator is the ',' or '/' written before the term, if any.
  /// </summary>
  public class Term {
    char? seperator;
    TermType type;
    string value;
    /// <summary>
    /// Null for a bare number such as "0".
    /// </summary>
    internal Unit? unit;
    /// <summary>
    /// Holds the argument expression read between a function's parentheses.
    /// </summary>
    internal Expression function;
    public char? Seperator {
      get { return seperator; }
      set { seperator = value; }
    }
    public TermType Type {
      get { return type; }
      set { type = value; }
    }
    public string Value {
      get { return value; }
      set { this.value = value; }
    }
    public override string ToString() {
      switch (type) {
        // A number prints with its unit in lower case, or "%" for Percent, so 12 with PX gives
        // "12px".
        case TermType.Number:
          if (!unit.HasValue)
            return value;
          return value + (unit.Value == CSS.Unit.Percent ? "%" : unit.Value.ToString().ToLower());
        case TermType.Hex:
          return "#" + value;
        // Strings are written back in double quotes whichever quote they were read with, and
        // nothing inside is escaped.
        case TermType.String:
          return "\"" + value + "\"";
        case TermType.Url:
          return "url(" + value + ")";
        case TermType.Function:
          return value + "(" + function + ")";
      }
      return value;
    }
  }

  /// <summary>
  /// Reads a style sheet of rule sets. Comments are skipped; an at-rule or anything else it
  /// cannot read raises FatalError.
  /// </summary>
  public class CSSParser {
    /// <summary>
    /// Replaced on each ParseText, so the CSSDocument property shows the sheet parsed last.
    /// </summary>
    CSSDocument doc = new CSSDocument();
    string text;
    int pos;

    public CSSDocument CSSDocument {
      get { return doc; }
    }

    /// <summary>
    /// Resetting text and pos lets one parser read several sheets in turn.
    /// </summary>
    public CSSDocument ParseText(string content) {
      doc = new CSSDocument();
      text = content;
      pos = 0;
      while (true) {
        SkipSpace();
        if (pos >= text.Length)
          break;
        if (Peek == '@')
          Fail ("at-rules are not read");
        doc.RuleSets.Add (ReadRuleSet());
      }
      return doc;
    }

    /// <summary>
    /// Reads '\0' past the end, so callers test for the end without a bounds check, and
    /// ReadExpression stops on it; a NUL character in the text reads the same way.
    /// </summary>
    char Peek {
      get { return pos < text.Length ? text[pos] : '\0'; }
    }

    /// <summary>
    /// Code after a Fail call, such as the Substring after a missing ']', runs only when Fail was
    /// not called, because Fail always throws.
    /// </summary>
    void Fail(string what) {
      throw new FatalError (string.Format ("CSS error at {0}: {1}", pos, what));
    }

    /// <summary>
    /// Compares s ordinally at pos and moves past it only on a match; near the end, a shorter
    /// remainder simply does not match.
    /// </summary>
    bool Take(string s) {
      if (string.CompareOrdinal (text, pos, s, 0, s.Length) != 0)
        return false;
      pos += s.Length;
      return true;
    }

    void Expect(char c) {
      SkipSpace();
      if (Peek != c)
        Fail ("'" + c + "' expected");
      pos++;
    }

    void SkipSpace() {
      while (pos < text.Length) {
        if (char.IsWhiteSpace (text[pos]))
          pos++;
        else if (Take ("/*")) {
          int end = text.IndexOf ("*/", pos, StringComparison.Ordinal);
          if (end < 0)
            Fail ("unclosed comment");
          pos = end + 2;
        } else
          break;
      }
    }

    static bool IsNameChar(char c) {
      return char.IsLetterOrDigit (c) || c == '-' || c == '_';
    }

    /// <summary>
    /// A name is a run of letters, digits, '-' and '_' with at least one character; nothing checks
    /// its first character, so it may start with a digit or '-'.
    /// </summary>
    string ReadName() {
      int start = pos;
      while (pos < text.Length && IsNameChar (text[pos]))
        pos++;
      if (pos == start)
        Fail ("name expected");
      return text.Substring (start, pos - start);
    }

    RuleSet ReadRuleSet() {
      RuleSet rs = new RuleSet();
      // ++pos > 0 is always true, so after a comma the loop steps past it and goes on; each
      // selector skips leading space itself.
      do
        rs.Selectors.Add (ReadSelector());
      while (Peek == ',' && ++pos > 0);
      Expect ('{');
      while (true) {
        SkipSpace();
        // Running off the end inside a block reaches ReadDeclaration with Peek at '\0', and it
        // fails there with "name expected".
        if (Peek == '}')
          break;
        // Stray semicolons are skipped, so "a{;color:red;;}" holds one declaration.
        if (Peek == ';') {
          pos++;
          continue;
        }
        rs.Declarations.Add (ReadDeclaration());
        SkipSpace();
        // Only ';' or '}' may follow a declaration; the ';' itself is consumed by the next turn of
        // the loop.
        if (Peek != ';' && Peek != '}')
          Fail ("';' expected");
      }
      // Consumes the closing '}' that ended the loop.
      pos++;
      return rs;
    }

    Selector ReadSelector() {
      Selector sel = new Selector();
      SkipSpace();
      // Holds what joins the next part to the one just read; it is null for the first part.
      char? combinator = null;
      while (true) {
        SimpleSelector ss = new SimpleSelector();
        ss.Combinator = combinator;
        // The element name is optional, so ".x" or "#id" alone is a part too.
        if (Peek == '*') {
          pos++;
          ss.ElementName = "*";
        } else if (IsNameChar (Peek))
          ss.ElementName = ReadName();
        while (true) {
          char c = Peek;
          // A second '#' replaces the first ID, while classes and attributes add up.
          if (c == '#') {
            pos++;
            ss.ID = ReadName();
          } else if (c == '.') {
            pos++;
            ss.Classes.Add (ReadName());
          } else if (c == '[') {
            int end = text.IndexOf (']', pos);
            if (end < 0)
              Fail ("']' expected");
            ss.Attributes.Add (text.Substring (pos + 1, end - pos - 1).Trim());
            pos = end + 1;
          } else if (c == ':') {
            // start is set after the first colon and a second colon becomes part of the text, so
            // "::after" stores ":after".
            int start = ++pos;
            if (Peek == ':')
              pos++;
            ReadName();
            ss.Pseudo = text.Substring (start, pos - start);
          } else
            break;
        }
        // Catches a part that prints as nothing; for the first part, which has no combinator, this
        // means no readable selector at all.
        if (ss.ToString().Length == 0)
          Fail ("selector expected");
        sel.SimpleSelectors.Add (ss);
        // Space after a part is what makes a descendant combinator, and before records pos so a
        // move by SkipSpace shows that space or a comment was there. "a b" gives ' ', "a>b" and "a
        // > b" both give '>', and anything else directly after a part fails.
        int before = pos;
        SkipSpace();
        // '{' or ',' ends this selector, and the caller handles either.
        if (Peek == '{' || Peek == ',')
          return sel;
        if (Peek == '>' || Peek == '+' || Peek == '~') {
          combinator = text[pos++];
          SkipSpace();
        } else if (pos > before)
          combinator = ' ';
        else
          Fail ("'{' expected");
      }
    }

    Declaration ReadDeclaration() {
      Declaration dec = new Declaration();
      dec.Name = ReadName();
      Expect (':');
      // ReadExpression stops at '!', so the priority is checked here.
      dec.Expression = ReadExpression (false);
      if (Peek == '!') {
        pos++;
        // Space between '!' and "important" is allowed and case is ignored; the flag is checked
        // but not stored on the Declaration.
        SkipSpace();
        if (string.Compare (ReadName(), "important", StringComparison.OrdinalIgnoreCase) != 0)
          Fail ("!important expected");
      }
      return dec;
    }

    Expression ReadExpression(bool inFunction) {
      Expression expr = new Expression();
      // A ',' or '/' waits here and is attached to the term after it, not the one before.
      char? seperator = null;
      while (true) {
        SkipSpace();
        char c = Peek;
        // ')' ends an expression only inside a function; at top level it reaches ReadTerm and
        // fails there as a missing name.
        if (c == ';' || c == '}' || c == '!' || c == '\0' || (inFunction && c == ')'))
          break;
        if (c == ',' || c == '/') {
          // A separator at the start of an expression, or right after another separator, fails.
          if (expr.Terms.Count == 0 || seperator.HasValue)
            Fail ("term expected");
          seperator = c;
          pos++;
          continue;
        }
        Term t = ReadTerm();
        t.Seperator = seperator;
        seperator = null;
        expr.Terms.Add (t);
      }
      // An empty value such as "color:;" fails, and so does one ending in a separator. "1px/2, a"
      // gives 1px, then 2 with '/', then a with ','.
      if (expr.Terms.Count == 0 || seperator.HasValue)
        Fail ("term expected");
      return expr;
    }

    Term ReadTerm() {
      Term t = new Term();
      char c = Peek;
      int start = pos;
      // Hex digits are not checked, so "#zz" reads as a Hex term with value "zz".
      if (c == '#') {
        pos++;
        t.Type = TermType.Hex;
        t.Value = ReadName();
      } else if (c == '"' || c == '\'') {
        // A string ends at the next quote of the same kind, so "it's" inside double quotes is
        // fine; backslash escapes are not handled.
        int end = text.IndexOf (c, pos + 1);
        if (end < 0)
          Fail ("unclosed string");
        t.Type = TermType.String;
        t.Value = text.Substring (pos + 1, end - pos - 1);
        pos = end + 1;
      } else if (char.IsDigit (c) || ((c == '-' || c == '+' || c == '.') && pos + 1 < text.Length && (char.IsDigit (text[pos + 1]) || text[pos + 1] == '.'))) {
        pos++;
        // After the first character only digits and dots are taken, so a sign can appear only at
        // the start.
        while (char.IsDigit (Peek) || Peek == '.')
          pos++;
        t.Type = TermType.Number;
        // A leading '+' is dropped and a '-' is kept, so "+3" is stored as "3".
        t.Value = text.Substring (start, pos - start).TrimStart ('+');
        if (Peek == '%') {
          pos++;
          t.unit = CSS.Unit.Percent;
        } else if (char.IsLetter (Peek)) {
          string unit = ReadName();
          Unit u;
          // Units match the Unit names with case ignored, so "12PX" gives PX. The word Percent is
          // refused, because only '%' spells that unit.
          if (!Enum.TryParse (unit, true, out u) || u == CSS.Unit.Percent)
            Fail ("unknown unit " + unit);
          t.unit = u;
        }
      } else {
        string name = ReadName();
        // A name not followed directly by '(' is a keyword, so "rgb (" with a space reads a
        // keyword and then fails on the '('.
        if (Peek != '(') {
          t.Type = TermType.Keyword;
          t.Value = name;
        } else if (string.Compare (name, "url", StringComparison.OrdinalIgnoreCase) == 0) {
          // url runs to the first ')', and surrounding space and quote characters are trimmed, so
          // url( "a.png" ) gives a.png.
          int end = text.IndexOf (')', pos);
          if (end < 0)
            Fail ("')' expected");
          t.Type = TermType.Url;
          t.Value = text.Substring (pos + 1, end - pos - 1).Trim().Trim ('"', '\'');
          pos = end + 1;
        } else {
          // Other functions read their arguments as a nested expression that stops at ')'; "f()"
          // fails because an expression needs at least one term.
          pos++;
          t.Type = TermType.Function;
          t.Value = name;
          t.function = ReadExpression (true);
          Expect (')');
        }
      }
      return t;
    }
  }
}
