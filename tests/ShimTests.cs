/*
 * Each test builds a new document and Jint engine, exposes a WordHost for that document as
 * chrome.webview.hostObjects.sync.word, loads the shim, and evaluates batches through Word.run,
 * comparing the joined results with the document's own state. Word.run gives back a promise, so
 * UnwrapIfPromise waits for it; an error raised by the host rejects the promise with a code and
 * message.
 */
using System;
using System.IO;
using System.Linq;
using Cynonix;
using Jint;
using Word;
using Xunit;

// The pane's page side: shim.js from CynonixWord.dll in Jint (WebView2 runs only on Windows), over
// a real WordHost on a stand-in Word document, driven by scripts written as the page writes them.
public class ShimTests
{
    /// <summary>
    /// Each \n in the text becomes a paragraph break, read back as \r.
    /// </summary>
    internal static Document Doc(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, text);
        return new Word.Application().Open(path);
    }

    readonly Document doc = Doc("אלף בית\nשני \"ציטוט\" כאן\nשלישי");
    /// <summary>
    /// CatchClrExceptions lets errors thrown by WordHost reach the script as exceptions it can
    /// catch.
    /// </summary>
    readonly Engine js = new Engine(o => o.CatchClrExceptions());

    public ShimTests()
    {
        js.SetValue("host", new WordHost(doc.Application, doc));
        // Defines the WebView2 globals the shim expects; addEventListener keeps the message
        // handler as window.post so tests can send messages directly.
        js.Execute("var window = this; var chrome = { webview: { hostObjects: { sync: { word: host } }, addEventListener: function (t, f) { window.post = f; } } };");
        using (var s = typeof(WordHost).Assembly.GetManifestResourceStream("shim.js")) js.Execute(new StreamReader(s).ReadToEnd());
    }

    /// <summary>
    /// Wraps a batch in Word.run with d and body predefined and waits for its promise.
    /// </summary>
    string Run(string batch) { return js.Evaluate("Word.run(function (ctx) { var d = ctx.document, body = d.body; " + batch + " })").UnwrapIfPromise().ToString(); }

    [Fact]
    public void Reading()
    {
        // 13..18 is the quoted word: "אלף בית" and its \r take 8 characters, then "שני " and the
        // quote mark 5 more, and the word is 5 long.
        doc.Range(13, 18).Select();
        doc.Footnotes.Add(doc.Range(3, 3), null, "הערת שוליים");
        doc.Comments.Add(doc.Range(8, 12), "הערה");
        // Body text, paragraph count, first and last paragraph, selection, the body's and
        // selection's story, the footnote's text and story, and the comments on paragraph 1.
        Assert.Equal("אלף בית\rשני \"ציטוט\" כאן\rשלישי\r|3|אלף בית|שלישי|ציטוט|MainDoc|MainDoc|הערת שוליים|Footnote|הערה", Run(
            "body.load('text'); return ctx.sync().then(function () { var ps = body.paragraphs.load('items'), sel = d.getSelection();" +
            " return [body.text, ps.items.length, ps.getFirst().text, body.paragraphs.getLast().text, sel.text, body.type," +
            " sel.parentBody.type, body.footnotes.items[0].body.text, body.footnotes.items[0].body.parentBody.type," +
            " ps.items[1].getComments().items.map(function (c) { return c.content; })].join('|'); });"));
    }

    [Fact]
    public void SearchEdgesExpandSelect()
    {
        // One match; getRange('End') collapses after it and expandTo stretches to the end of
        // paragraph 1, excluding the paragraph mark, so the selection runs 18..23.
        Assert.Equal("1|ציטוט|\" כאן", Run("var r = body.search('ציטוט', { matchCase: true }).items;" +
            " var x = r[0].getRange('End').expandTo(body.paragraphs.items[1].getRange('End')); x.select(); return [r.length, r[0].text, x.text].join('|');"));
        Assert.Equal(new[] { 18, 23 }, new[] { doc.Application.Selection.Start, doc.Application.Selection.End });
    }

    [Fact]
    public void Editing()
    {
        // Inserts around paragraphs, replaces the quoted word and comments on the new text, adds a
        // footnote after a word, highlights paragraph 0 and links paragraph 2.
        Run("var p = body.paragraphs.items; p[2].insertText('<', 'Before'); p[2].insertText('>', 'After'); p[0].insertText('[', 'Start');" +
            " p[0].insertText(']', 'End'); body.search('ציטוט').items[0].insertText('מקור', 'Replace').insertComment('בדקו');" +
            " body.search('כאן').items[0].insertFootnote('שם'); p[0].font.highlightColor = 'Turquoise'; p[2].hyperlink = 'https://example.org/';");
        Assert.Equal("[אלף בית]\rשני \"מקור\" כאן\r<שלישי>\r", doc.Content.Text);
        Assert.Equal("מקור", doc.Comments[1].Scope.Text);
        Assert.Equal("בדקו", doc.Comments[1].Range.Text);
        Assert.Equal("שם", doc.Footnotes.Cast<Footnote>().Single().Range.Text);
        // 1..8 lies inside the bracketed first paragraph; Turquoise maps to Word's color index 3.
        Assert.Equal(3, doc.Range(1, 8).HighlightColorIndex);
        Assert.Equal("https://example.org/", doc.Hyperlinks[1].Address);
        Assert.Equal("שלישי", doc.Hyperlinks[1].Range.Text);
    }

    [Fact]
    public void ContentControls()
    {
        // Appearance 'Tags' is stored as 1 and #FF8000 as the BGR integer 0x0080FF, that is
        // 128*256 + 255 = 33023.
        Assert.Equal("t|כותרת|1|1", Run("var c = body.paragraphs.items[0].insertContentControl(); c.tag = 't'; c.title = 'כותרת';" +
            " c.appearance = 'Tags'; c.color = '#FF8000'; body.paragraphs.items[2].insertContentControl().tag = 'x';" +
            " var g = d.contentControls.getByTag('t'); return [g.items[0].tag, g.items[0].title, g.items.length, d.contentControls.getByTag('x').items.length].join('|');"));
        var cc = doc.ContentControls.First();
        Assert.Equal(new[] { 1, 33023 }, new[] { cc.Appearance, cc.Color });
        // delete(true) keeps the contents and removes only the control; delete(false) also removes
        // paragraph 2's text, leaving an empty paragraph.
        Run("d.contentControls.items[0].delete(true); d.contentControls.getByTag('x').items[0].delete(false);");
        Assert.Equal("אלף בית\rשני \"ציטוט\" כאן\r\r", doc.Content.Text);
        Assert.Equal(0, doc.ContentControls.Count);
    }

    [Fact]
    public void SettingsTrackingFileAndTheme()
    {
        Run("d.changeTrackingMode = 'TrackAll';");
        Assert.True(doc.TrackRevisions);
        Assert.Equal("TrackAll", Run("return d.changeTrackingMode;"));
        // settings.set keeps the object in the document, and getFileAsync hands back the
        // document's bytes in slices.
        js.Execute("var s = Office.context.document.settings; s.set('מצב-1', { n: 1 }); s.saveAsync(function (r) { window.saved = r.status; });" +
            " Office.context.document.getFileAsync(Office.FileType.Compressed, { sliceSize: 65536 }, function (f) {" +
            " f.value.getSliceAsync(0, function (sl) { window.bytes = sl.value.data; }); });");
        Assert.Equal("1|succeeded|#ffffff|80,75", js.Evaluate("s.get('מצב-1').n + '|' + saved + '|' + Office.context.officeTheme.bodyBackgroundColor + '|' + bytes.slice(0, 2)").ToString());
        var v = doc.Variables.Cast<Variable>().Single();
        // The setting is stored as one document variable whose value is the object's JSON.
        Assert.Equal("hm_____1={\"n\":1}", v.Name + "=" + v.Value);
    }

    [Fact]
    public void SelectionMessageCallsTheHandler()
    {
        // Only the 'selection' message calls the selection handler, so seen is 1 after two posts,
        // and Office.initialize has run once.
        js.Execute("var seen = 0, ready = 0; Office.initialize = function () { ready++; };" +
            " Office.context.document.addHandlerAsync(Office.EventType.DocumentSelectionChanged, function (e) { seen++; });" +
            " post({ data: 'selection' }); post({ data: 'other' });");
        Assert.Equal("1|1", js.Evaluate("seen + '|' + ready").ToString());
    }

    [Fact]
    public void HostErrorRejectsWordRun()
    {
        // A 256-character string (new Array(257).join) is refused with that code and message, and
        // the earlier insert does not leave screen updating off.
        Assert.Equal("SearchStringInvalidOrTooLong|SearchStringInvalidOrTooLong", js.Evaluate(
            "Word.run(function (ctx) { ctx.document.body.paragraphs.items[0].insertText('x', 'Start'); return ctx.document.body.search(new Array(257).join('a')); })" +
            ".then(function () { return 'resolved'; }, function (e) { return e.code + '|' + e.message; })").UnwrapIfPromise().ToString());
        Assert.True(doc.Application.ScreenUpdating);
        // expandTo from the body into a footnote's body crosses stories and is rejected with
        // InvalidArgument.
        Assert.Contains("InvalidArgument: expandTo across stories", js.Evaluate(
            "Word.run(function (ctx) { var b = ctx.document.body; b.paragraphs.items[0].insertFootnote('n'); return b.expandTo(b.footnotes.items[0].body); })" +
            ".then(null, function (e) { return e.message; })").UnwrapIfPromise().ToString());
    }
}
