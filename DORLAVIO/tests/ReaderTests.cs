/*
 * Checks the CSS and HTML readers on small inputs. CSS text goes through CSSParser into rule sets,
 * whose selectors and declaration terms are inspected and written back as text. Malformed CSS must
 * raise FatalError. PropertyValue is tested on its own for reading colours. HtmlParser is fed one
 * document that mixes comments, unclosed tags, raw script text and entities, and the test checks
 * the node tree it builds and its name and attribute searches. OverlayPage is shared with the
 * slice editor tests.
 */
using System.Drawing;
using System.Linq;
using DORLAVIO.CSS;
using DORLAVIO.Html;
using Xunit;

namespace DORLAVIO.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// A page whose style block holds two rules inside comment markers, each giving left, top,
        /// width and height in pixels. The slice editor tests import it and expect one overlay box
        /// per rule: #btnOk at (10, 20, 30, 40) and .bar at (0, 5, 64, 8).
        /// </summary>
        public const string OverlayPage = "<html><head><style type=\"text/css\"><!-- #btnOk { left: 10px; top: 20px; width: 30px; height: 40px; } .bar { left: 0; top: 5px; width: 64px; height: 8px } --></style></head><body></body></html>";

        static CSSDocument Css(string text)
        {
            return new CSSParser().ParseText(text);
        }

        [Fact]
        public void ReadsTermsAndWritesExpressionsBack()
        {
            // One declaration per value form: hex, a space-separated list, a comma list, a
            // percentage, a function, a url, a string and a signed number with a slash and
            // !important. The asserts index the declarations in that order.
            var decs = Css("p{color:#FF8000;border:1px solid #fff;font-family:a, b;w:50%;c:rgb(1,2,3);i:url('x.png');s:\"q\";m:-2.5em/3 !important}").RuleSets[0].Declarations;
            Term hex = decs[0].Expression.Terms[0];
            Assert.Equal(TermType.Hex, hex.Type);
            Assert.Equal("FF8000", hex.Value);
            Assert.Equal("1px solid #fff", decs[1].Expression.ToString());
            Assert.Equal("a, b", decs[2].Expression.ToString());
            // Each term records the separator that came before it, so the second font name carries
            // the comma.
            Assert.Equal(',', decs[2].Expression.Terms[1].Seperator);
            Assert.Equal("50%", decs[3].Expression.ToString());
            Term rgb = decs[4].Expression.Terms[0];
            Assert.Equal(TermType.Function, rgb.Type);
            // Function arguments are written back with ", " between them, whatever spacing the
            // input had.
            Assert.Equal("rgb(1, 2, 3)", rgb.ToString());
            Assert.Equal(TermType.Url, decs[5].Expression.Terms[0].Type);
            Assert.Equal("x.png", decs[5].Expression.Terms[0].Value);
            Assert.Equal(TermType.String, decs[6].Expression.Terms[0].Type);
            // The slash is written back as its own separator followed by a space, and !important
            // does not appear in the expression text.
            Assert.Equal("-2.5em/ 3", decs[7].Expression.ToString());
        }

        [Fact]
        public void ReadsSelectorsAndSkipsComments()
        {
            // Both comments are skipped, so only two rule sets remain. The first has an empty
            // block and still yields a rule set, with two comma-separated selectors.
            var rules = Css("/* c */ div#main.wide > p.x.y:hover, a b + i ~ *[href] {} /* d */ h1{x:1}").RuleSets;
            Assert.Equal(2, rules.Count);
            Selector first = rules[0].Selectors[0];
            Assert.Equal("div#main.wide > p.x.y:hover", first.ToString());
            SimpleSelector p = first.SimpleSelectors[1];
            Assert.Equal('>', p.Combinator);
            Assert.Equal("p", p.ElementName);
            Assert.Equal(new[] { "x", "y" }, p.Classes);
            Assert.Equal("main", first.SimpleSelectors[0].ID);
            Assert.Equal("a b + i ~ *[href]", rules[0].Selectors[1].ToString());
            Assert.Empty(rules[0].Declarations);
        }

        /// <summary>
        /// Each input breaks one rule: a missing colon, an empty value, an unclosed block, an
        /// unknown unit, an at-rule, a missing selector, an unclosed comment, and a bang not
        /// followed by important.
        /// </summary>
        [Theory]
        [InlineData("p { left 1px }")]
        [InlineData("p { left: }")]
        [InlineData("p { left: 1px")]
        [InlineData("p { left: 1qq }")]
        [InlineData("@media print { p { left: 1px } }")]
        [InlineData("{ left: 1px }")]
        [InlineData("p { a: 1 /* }")]
        [InlineData("p { a: 1 ! nope }")]
        public void BadCssRaisesFatalError(string css)
        {
            Assert.Throws<FatalError>(() => Css(css));
        }

        [Fact]
        public void PropertyValueReadsColours()
        {
            var hex = new PropertyValue { Type = CSS.ValueType.Hex, Value = "#FF8000" };
            Assert.True(hex.IsColor);
            // Hex digits are read in pairs, so FF, 80 and 00 give 255, 128 and 0.
            Assert.Equal(Color.FromArgb(255, 128, 0), hex.ToColor());
            // The # is optional and case does not matter: each 8c pair is 140.
            var bare = new PropertyValue { Type = CSS.ValueType.Hex, Value = "8c8C8c" };
            Assert.True(bare.IsColor);
            Assert.Equal(Color.FromArgb(140, 140, 140), bare.ToColor());
            var name = new PropertyValue { Type = CSS.ValueType.Keyword, Value = "rEd" };
            Assert.True(name.IsColor);
            Assert.Equal(Color.Red.ToArgb(), name.ToColor().ToArgb());
            var hexWord = new PropertyValue { Type = CSS.ValueType.Keyword, Value = "#FF8000" };
            Assert.True(hexWord.IsColor);
            Assert.Equal(Color.FromArgb(255, 128, 0), hexWord.ToColor());
            Assert.False(new PropertyValue { Type = CSS.ValueType.Keyword, Value = "12" }.IsColor);
            // G is not a hex digit, so this value is not a colour.
            Assert.False(new PropertyValue { Type = CSS.ValueType.Hex, Value = "#FF80GG" }.IsColor);
            // A keyword that names no colour gives opaque-free black, ARGB (0, 0, 0).
            Assert.Equal(Color.FromArgb(0, 0, 0), new PropertyValue { Type = CSS.ValueType.Keyword, Value = "nocolour" }.ToColor());
            Assert.Equal("10px [Unit]", new PropertyValue { Type = CSS.ValueType.Unit, Unit = Unit.PX, Value = "10" }.ToString());
            Assert.Equal("red [Keyword]", new PropertyValue { Type = CSS.ValueType.Keyword, Value = "red" }.ToString());
        }

        [Fact]
        public void ReadsHtmlElementsAttributesAndText()
        {
            // The doctype and the comment produce no nodes, so the div is node 0. The first p is
            // never closed, so everything up to </div>, including the second p, becomes its child.
            // Script content keeps its "<" as text, and "tail" after </div> is a top-level text
            // node.
            HtmlDocument doc = new HtmlParser().Parse("<!DOCTYPE html><!-- <p>no</p> --><div id=a class='x y' hidden><p>one &amp; <br>two<img src=\"i.png\"/><p>three</div><script>if (a<b) x();</script>tail");
            HtmlElement div = (HtmlElement)doc.Nodes[0];
            Assert.Equal("div", div.Name);
            // Attribute names are matched without regard to case, and a valueless attribute such
            // as hidden reads as an empty string.
            Assert.Equal("a", div.GetAttribute("ID"));
            Assert.Equal("x y", div.GetAttribute("class"));
            Assert.Equal("", div.GetAttribute("hidden"));
            HtmlNodeCollection ps = doc.FindByName("P");
            Assert.Equal(2, ps.Count);
            var first = (HtmlElement)ps[0];
            // The entity &amp; is decoded to a single &.
            Assert.Equal("one & ", ((HtmlText)first.Nodes[0]).Text);
            // br and img do not swallow the text after them. The unclosed second p shows up as the
            // first p's last child.
            Assert.Equal(new[] { "#text", "br", "#text", "img", "p" }, first.Nodes.Select(n => n is HtmlElement ? ((HtmlElement)n).Name : "#text"));
            Assert.Equal("if (a<b) x();", ((HtmlText)((HtmlElement)doc.Nodes[1]).Nodes[0]).Text);
            Assert.Equal("tail", ((HtmlText)doc.Nodes[2]).Text);
            // The value comparison ignores case, so "A" matches the id written as "a".
            Assert.Single(doc.FindByName("div").FindByAttributeNameValue("id", "A"));
            Assert.Empty(doc.FindByName("div").FindByAttributeNameValue("id", "b"));
        }
    }
}
