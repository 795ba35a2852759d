/*
 * Tests WordHost against a Word document built by ShimTests.Doc. Host builds each host and keeps
 * its document in d, so tests can add comments or footnotes directly and check content controls,
 * variables and highlighting on it. WordHost methods return integer range ids or JSON arrays of
 * them. Ids parses those arrays, and Texts maps each id back to its text through Text.
 */
using System;
using System.Linq;
using Cynonix;
using Word;
using Xunit;

// WordHost's own rules, against the stand-in Word.
public class WordHostTests
{
    Document d;
    /// <summary>
    /// Each call replaces d, so after a second Host call in a test, d is the new document.
    /// </summary>
    WordHost Host(string text) { d = ShimTests.Doc(text); return new WordHost(d.Application, d); }
    /// <summary>
    /// Wraps the bare array as the value of key "a" so Api.Json can parse it as an object;
    /// Cast&lt;int&gt; needs boxed ints.
    /// </summary>
    static int[] Ids(string json) { return ((object[])Api.Json("{\"a\":" + json + "}")["a"]).Cast<int>().ToArray(); }
    static string[] Texts(WordHost h, string ids) { return Ids(ids).Select(h.Text).ToArray(); }

    [Fact]
    public void SearchScansInMemoryOrHandsCaretsToWordsFind()
    {
        // The newline becomes the \r paragraph mark. "שו" and "ג" each appear twice here, once
        // before a gershayim or geresh mark and once standing alone.
        var h = Host("Abc abc שו״ת שו ת ג׳ ג a^b\nסוף");
        int body = h.Body();
        Assert.Equal(new[] { "Abc", "abc" }, Texts(h, h.Search(body, "abc", false, false)));
        Assert.Equal(new[] { "abc" }, Texts(h, h.Search(body, "abc", true, false)));
        // With the fourth argument true, only one of the two "שו" occurrences counts.
        Assert.Single(Texts(h, h.Search(body, "שו", false, true)));
        Assert.Single(Texts(h, h.Search(body, "ג", false, true)));
        // "^^" matches a literal caret and "^p" matches the \r mark.
        Assert.Equal(new[] { "a^b" }, Texts(h, h.Search(body, "a^^b", false, false)));
        Assert.Equal(new[] { "b\rס" }, Texts(h, h.Search(body, "b^pס", false, false)));
        Assert.Equal("[]", h.Search(body, "", false, false));
        // A 256-character pattern is rejected with this message.
        Assert.Equal("SearchStringInvalidOrTooLong", Assert.Throws<ArgumentException>(() => h.Search(body, new string('a', 256), false, false)).Message);
    }

    [Fact]
    public void ParagraphsSplitAgainstWordsCountElseWordsOwn()
    {
        var h = Host("א\fב\nג");
        Assert.Equal(new[] { "א", "ב", "ג" }, Texts(h, h.Paragraphs(h.Body())));
        h = Host("א\f\nב\fג");
        // Here the form feeds stay inside the returned paragraphs.
        Assert.Equal(new[] { "א\f", "ב\f", "ג" }, Texts(h, h.Paragraphs(h.Body())));
    }

    [Fact]
    public void ParaListEdgesAndExpand()
    {
        var h = Host("אב\nגד\nהו");
        // atEnd spans the first paragraph mark and "ג", while g holds "ג" alone.
        int body = h.Body(), atEnd = Ids(h.Search(body, "\rג", false, false))[0], g = Ids(h.Search(body, "ג", false, false))[0];
        Assert.Equal(new[] { "אב", "גד" }, Texts(h, h.Paragraphs(atEnd)));
        // The start edge of atEnd falls before the \r, so only the first paragraph is returned.
        Assert.Equal(new[] { "אב" }, Texts(h, h.Paragraphs(h.Edge(atEnd, "Start"))));
        Assert.Equal(new[] { "גד" }, Texts(h, h.Paragraphs(h.Edge(g, "Start"))));
        Assert.Equal("הו", h.Text(h.ParaEdge(body, "last")));
        Assert.Equal("אב\rג", h.Text(h.Expand(g, h.Edge(body, "Start"))));
        d.Footnotes.Add(d.Range(1, 1), null, "שוליים");
        // A body range cannot be expanded to a footnote range.
        Assert.Throws<ArgumentException>(() => h.Expand(body, Ids(h.Footnotes())[0]));
    }

    [Fact]
    public void CommentsOverlapHalfOpen()
    {
        var h = Host("אבגדהוזחט");
        // The comment spans offsets 3 to 6, "דהו". "זח" starts at 6 and "אבג" ends at 3, so
        // touching counts as no overlap.
        d.Comments.Add(d.Range(3, 6), "הערה");
        int body = h.Body();
        Func<string, string> at = t => h.Comments(Ids(h.Search(body, t, false, false))[0]);
        Assert.Equal("[\"הערה\"]", at("ו"));
        Assert.Equal("[]", at("זח"));
        Assert.Equal("[]", at("אבג"));
        Assert.Equal("[\"הערה\"]", at("גד"));
    }

    [Fact]
    public void ContentControlColoursTagErrorsAndHighlights()
    {
        var h = Host("אבג");
        int body = h.Body(), cc = h.CcAdd(body);
        var c = d.ContentControls.Single();
        // #FF8000 is R=255, G=128, B=0, stored as 128*256+255 = 33023.
        h.CcSet(cc, "color", "#FF8000");
        Assert.Equal(33023, c.Color);
        h.CcSet(cc, "color", "0000ff");
        Assert.Equal(255 * 65536, c.Color);
        // The three-digit form leaves the colour unchanged.
        h.CcSet(cc, "color", "#fff");
        Assert.Equal(255 * 65536, c.Color);
        h.CcDelete(cc, true);
        h.CcSet(cc, "title", "x");
        // After CcDelete, setting the title still succeeds but setting the tag throws.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => h.CcSet(cc, "tag", "x"));
        foreach (var t in new[] { Tuple.Create("Turquoise", 3), Tuple.Create("Gray25", 16), Tuple.Create("סגול", 7), Tuple.Create("", 0) })
        {
            h.Highlight(body, t.Item1);
            Assert.Equal(t.Item2, d.Content.HighlightColorIndex);
        }
    }

    [Fact]
    public void VariablesMapNamesAndOverwrite()
    {
        var h = Host("א");
        h.VarSet("a-b", "1");
        h.VarSet("a b", "2");
        // "-" and space both map to "_" under the "hm_" prefix, so the second VarSet overwrites
        // the first.
        Assert.Equal("hm_a_b=2", string.Join(",", d.Variables.Cast<Variable>().Select(v => v.Name + "=" + v.Value)));
        Assert.Equal("2", h.VarGet("a_b"));
        Assert.Equal("", h.VarGet("אחר"));
    }

    [Fact]
    public void InsertTextKeepsEarlierIdsOnTheirText()
    {
        var h = Host("אלף \"בית\" גימל");
        int body = h.Body(), q = Ids(h.Search(body, "בית", false, false))[0], end = h.Edge(q, "End");
        Assert.Equal("[[", h.Text(h.InsertText(h.Edge(body, "Start"), "[[", "Before")));
        Assert.Equal("בית", h.Text(q));
        h.InsertText(q, "!", "After");
        Assert.Equal("בית", h.Text(q));
        Assert.Equal("[[אלף \"בית!\" גימל\r", d.Content.Text);
        // end, taken at the end of q before "!" was inserted, now lies after the "!".
        Assert.Equal("\" גימל\r", h.Text(h.Expand(end, h.Edge(body, "End"))));
        h = Host("אב\nגד");
        var p = Ids(h.Paragraphs(h.Body()));
        h.InsertText(p[0], "[", "Start");
        Assert.Equal("גד", h.Text(p[1]));
    }
}
