/*
 * Holds parsed CSS data: a PropertyValue is one typed value with an optional unit, a Property
 * gathers the values of one attribute with its important flag, and an Expression joins its Terms
 * back into text. PropertyValue can test whether its text is a color and turn it into a
 * System.Drawing.Color, reading hex pairs with DeHex and names through KnownColor. FatalError is
 * an exception that carries only a message.
 */
namespace DORLAVIO.CSS {
  using System;
  public class FatalError : Exception {
    public FatalError(string m) : base (m) {
    }
  }
  public class PropertyValue {
    ValueType type;
    /// <summary>
    /// Read by ToString only when type is ValueType.Unit.
    /// </summary>
    Unit unit;
    string value;

    public ValueType Type {
      get { return type; }
      set { type = value; }
    }
    public Unit Unit {
      get { return unit; }
      set { unit = value; }
    }
    public string Value {
      get { return value; }
      set { this.value = value; }
    }
    public override string ToString() {
      System.Text.StringBuilder sb = new System.Text.StringBuilder (value);
      // The unit name is lowercased and placed straight after the value text with no space, before
      // the bracketed type name.
      if (type == ValueType.Unit) 
        sb.Append (unit.ToString().ToLower());
      sb.Append (" [");
      sb.Append (type.ToString());
      sb.Append ("]");
      return sb.ToString();
    }

    public bool IsColor {
      get {
        // Six characters pass only if each is a digit, a letter a to f in either case, or '#';
        // seven must also begin with '#'. A Hex-typed value of any other length skips the keyword
        // branch below and returns false.
        if (type == ValueType.Hex || (type == ValueType.Keyword && value.StartsWith ("#")))
          if (value.Length == 6 || (value.Length == 7 && value.StartsWith ("#"))) {
            foreach (char c in value)
              if (!char.IsDigit (c) && c != '#' && c != 'a' && c != 'A' && c != 'b' && c != 'B' &&
                c != 'c' && c != 'C' && c != 'd' && c != 'D' && c != 'e' && c != 'E' && c != 'f' && c != 'F')
                return false;
            return true;
          }
        if (type == ValueType.Keyword) {
          // a color name shouldn't ever be a number
          bool isnumber = true;
          foreach (char c in value)
            if (!char.IsDigit (c)) {
              isnumber = false;
              break;
            }
          // Enum.Parse accepts numeric strings as enum values, so digit-only text has to be turned
          // away before the name lookup.
          if (isnumber)
            return false;
          try {
            // Matching ignores case, and any parse failure is swallowed so the value simply is not
            // a color.
            System.Enum.Parse (typeof (System.Drawing.KnownColor), value, true);
            return true;
          } catch {
          }
        }
        return false;
      }
    }
    /// <summary>
    /// Hex values of any other length and unknown names both give black, from the "000000" default.
    /// For example, "#FF8000" gives R 255, G 128, B 0. A keyword starting with '#' is read as hex,
    /// as IsColor takes it.
    /// </summary>
    public System.Drawing.Color ToColor() {
      string hex = "000000";
      if (this.type == ValueType.Hex || (type == ValueType.Keyword && value.StartsWith ("#"))) {
        // note: 3 characters are not currently handled.
        // eg: #FFFFFF
        if (value.Length == 7 && value.StartsWith ("#"))
          hex = value.Substring (1);
        else if (value.Length == 6) // eg: FFFFFF
          hex = value;
      } else {
        try {
          // Every type other than Hex goes through this name lookup, not only Keyword; a failed
          // lookup leaves hex at its default.
          System.Drawing.KnownColor color = (System.Drawing.KnownColor)System.Enum.Parse (typeof (System.Drawing.KnownColor), this.value, true);
          return System.Drawing.Color.FromKnownColor (color);
        } catch {
        }
      }
      int r = DeHex (hex.Substring (0, 2));
      int g = DeHex (hex.Substring (2, 2));
      int b = DeHex (hex.Substring (4, 2));
      return System.Drawing.Color.FromArgb (r, g, b);
    }
    /// <summary>
    /// Gives the first digit times 16 plus the later digits, e.g. "8C" gives 8*16 + 12 = 140.
    /// Characters after the first are added unscaled, so only two-character input reads as true
    /// hex. Letters are upper-cased first, and any other character goes to int.Parse, which throws
    /// unless it is a digit.
    /// </summary>
    int DeHex (string input) {
      int i = 0;
      for (int x = 0; x < input.Length; x++) {
        string val = input.Substring (x, 1).ToUpper();
        int hex;
        switch (val) {
          case "A":
            hex = 10;
            break;
          case "B":
            hex = 11;
            break;
          case "C":
            hex = 12;
            break;
          case "D":
            hex = 13;
            break;
          case "E":
            hex = 14;
            break;
          case "F":
            hex = 15;
            break;
          default:
            hex = int.Parse (val);
            break;
        }
        if (x == 0)
          i += (hex * 16);
        else
          i += hex;
      }
      return i;
    }
  }

  public class Property {
    string attribute;
    bool isimportant;
    /// <summary>
    /// Starts as an empty list, so values can be added without assigning Values first.
    /// </summary>
    System.Collections.Generic.List<PropertyValue> values = new System.Collections.Generic.List<PropertyValue>();

    public string Attribute {
      get { return attribute; }
      set { attribute = value; }
    }
    public bool Important {
      get { return isimportant; }
      set { isimportant = value; }
    }

    public System.Collections.Generic.List<PropertyValue> Values {
      get { return values; }
      set { values = value; }
    }
  }

  public class Expression {
    System.Collections.Generic.List<Term> terms = new System.Collections.Generic.List<Term>();
    /// <summary>
    /// Serializes the list as a "Terms" element with one "Term" child per entry.
    /// </summary>
    [System.Xml.Serialization.XmlArrayItem ("Term", typeof (Term))]
    [System.Xml.Serialization.XmlArray ("Terms")]
    public System.Collections.Generic.List<Term> Terms {
      get { return terms; }
      set { terms = value; }
    }
    /// <summary>
    /// Each term after the first is preceded by its separator and a space, or by only a space when
    /// it has none, e.g. terms a and b with separator ',' give "a, b".
    /// </summary>
    public override string ToString() {
      System.Text.StringBuilder sb = new System.Text.StringBuilder();
      bool first = true;
      foreach (Term t in terms) {
        if (first)
          first = false;
        else
          sb.AppendFormat ("{0} ", t.Seperator.HasValue ? t.Seperator.Value.ToString() : "");
        sb.Append (t.ToString());
      }
      return sb.ToString();
    }
  }
}
