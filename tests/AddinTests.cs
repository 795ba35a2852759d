/*
 * Drives the Word add-in end to end on a UI-thread message loop. Each test opens a Word host with
 * the add-in loaded over a document built from a text, reaches the add-in through its COM object
 * cast to ICynonix, and checks comments, dialogs, ribbon XML, the pane and messages. A check has
 * two steps: CheckQuiet returns at once with an empty string or a refusal, then Result is polled
 * until it stops reading "running". Sign-in tests delete the saved key first and answer the input
 * boxes from the test thread while CheckQuiet waits on a pool task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Cynonix;
using Word;
using Xunit;

public class AddinTests
{
    /// <summary>
    /// Three paragraphs: the first two each hold one quoted passage and the third has none, so a
    /// full check finds two quotes and the last paragraph keeps only the user's own comment.
    /// </summary>
    const string Text = "כתב: \"אין עומדין להתפלל\" וכן עיקר.\nשנינו \"הוי זהיר במצוה קלה\" באבות.\nבלי ציטוט.";
    /// <summary>
    /// Sign-in saves the key here; tests that need a prompt delete it first, and the ribbon and
    /// pane tests read word.log from the same folder.
    /// </summary>
    static readonly string KeyFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CynonixEditor", "key.txt");

    /// <summary>
    /// An empty string from CheckQuiet means the check was accepted; Result then reads "running"
    /// until the job ends, and its final text, such as "ok 2 of 2" or "error 401 ...", is returned.
    /// </summary>
    static string Checked(Host h, string key)
    {
        var o = (ICynonix)h.ComAddIn.Object;
        Assert.Equal("", o.CheckQuiet(key));
        Ui.Until(() => o.Result() != "running");
        return o.Result();
    }

    [Fact]
    public void QuickCheckWritesCommentsOnTheQuotes()
    {
        var h = Ui.Word(Text);
        var doc = h.App.ActiveDocument;
        Ui.Run(() =>
        {
            // One comment by the user on paragraph 3 and one under the add-in's author name on
            // paragraph 1; afterwards the user's comment is still there and the add-in's older one
            // is gone, leaving three in all.
            h.App.UserName = "עורך"; doc.Comments.Add(doc.Paragraphs[3].Range, "שלי");
            h.App.UserName = WordAddin.Author; doc.Comments.Add(doc.Paragraphs[1].Range, "ישנה");
            h.App.UserName = "עורך";
        });
        // Both quotes of Text are found, so the count reads 2 of 2.
        Assert.Equal("ok 2 of 2", Checked(h, Svc.NewKey()));
        // Author, scope and content are joined with "|" so that order and all three parts are
        // checked as one string per comment.
        var cs = Ui.Run(() => doc.Comments.Cast<Comment>().Select(c => c.Author + "|" + c.Scope.Text + "|" + c.Range.Text).ToList());
        Assert.Equal(3, cs.Count);
        Assert.StartsWith("המשיב|אין עומדין להתפלל|הציטוט «אין עומדין להתפלל»", cs[0]);
        Assert.StartsWith("המשיב|הוי זהיר במצוה קלה|", cs[1]);
        // The scope of a whole paragraph ends with Word's paragraph mark \r.
        Assert.Equal("עורך|בלי ציטוט.\r|שלי", cs[2]);
        // Comments go in under the add-in's author name, yet the user name set before the check is
        // back afterwards.
        Assert.Equal("עורך", h.App.UserName);
    }

    [Fact]
    public void SignInAsksAgainForABadAddressAndSavesTheKey()
    {
        File.Delete(KeyFile);
        var h = Ui.Word(Text);
        var o = (ICynonix)h.ComAddIn.Object;
        // With no saved key CheckQuiet(null) shows input boxes and blocks until they are answered,
        // so it runs on a pool task while Answer types on the UI thread.
        var run = System.Threading.Tasks.Task.Run(() => o.CheckQuiet(null));
        var mail = Guid.NewGuid().ToString("N") + "@example.org";
        // An invalid address first, which brings the address box back with an error line
        // (prompts[1]), then a new address, then the code the service issued for it; prompts[2] is
        // the code box and names the address.
        var prompts = Answer(() => "לא כתובת", () => mail, () => Svc.S.Codes[mail]);
        Assert.Equal("", run.GetAwaiter().GetResult());
        Assert.Contains("הכתובת לא תקינה", prompts[1]);
        Assert.Contains(mail, prompts[2]);
        Ui.Until(() => o.Result() != "running");
        // The key from the login, which starts with ed-, is saved to KeyFile.
        Assert.StartsWith("ed-", File.ReadAllText(KeyFile));
        Assert.Equal("ok 2 of 2", o.Result());
    }

    // answers Key.Get's input boxes in turn, as a user types; gives back their prompts
    static List<string> Answer(params Func<string>[] answers)
    {
        // One prompt per answer, in the order the boxes appeared.
        var prompts = new List<string>();
        foreach (var answer in answers)
        {
            // Waits for the next visible form that has a text box and is not the Word host window;
            // each answer waits for its own box.
            var d = Ui.Dialog(f => !(f is Host) && f.Visible && f.Controls.OfType<TextBox>().Any());
            Ui.Run(() =>
            {
                // Labels may sit inside nested containers, hence the recursive All; their texts
                // joined make the prompt.
                prompts.Add(string.Join(" ", All(d).OfType<Label>().Select(l => l.Text)));
                All(d).OfType<TextBox>().First().Text = answer();
                // Accepts through the form's AcceptButton or any button whose DialogResult is OK.
                All(d).OfType<Button>().First(b => b == d.AcceptButton || b.DialogResult == DialogResult.OK).PerformClick();
            });
            // Waits for the box to close so the next round cannot find the same form again.
            Ui.Until(() => Ui.Run(() => !d.Visible));
        }
        return prompts;
    }

    [Fact]
    public void SignInTakesAnEdKeyAsItStandsAndAnEmptyAnswerCancels()
    {
        File.Delete(KeyFile);
        var o = (ICynonix)Ui.Word(Text).ComAddIn.Object;
        var run = System.Threading.Tasks.Task.Run(() => o.CheckQuiet(null));
        // An empty answer ends sign-in at once: CheckQuiet returns "no key" and no check starts.
        Answer(() => "");
        Assert.Equal("no key", run.GetAwaiter().GetResult());
        run = System.Threading.Tasks.Task.Run(() => o.CheckQuiet(null));
        // A reply starting with ed- is taken as a key with no code asked and saved exactly as
        // typed; the service does not know it, so the job ends in error 401.
        Answer(() => "ed-typed");
        Assert.Equal("", run.GetAwaiter().GetResult());
        Assert.Equal("ed-typed", File.ReadAllText(KeyFile));
        Ui.Until(() => o.Result() != "running");
        Assert.StartsWith("error 401 ", o.Result());
    }

    /// <summary>
    /// Every descendant control, depth first, each followed by its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    [Fact]
    public void RefusedKeyUsedUpKeyAndFailedJob()
    {
        var h = Ui.Word(Text);
        // A key the service never issued gives error 401.
        Assert.StartsWith("error 401 ", Checked(h, "ed-unknown"));
        var key = Svc.NewKey();
        // Uses up the free checks by posting the document's docx straight to the service with the
        // same key, so the add-in's next check gets 402.
        for (int i = 0; i < Service.FreeChecks; i++) Svc.Post("/editor/api/check", Ui.Run(() => WordAddin.DocxOf(h.App, h.App.ActiveDocument)), key);
        Assert.StartsWith("error 402 ", Checked(h, key));
        // A document with no text gives error 0 and a message in place of an HTTP status.
        Assert.Equal("error 0 אין טקסט במסמך", Checked(Ui.Word("\n"), Svc.NewKey()));
        // Word with no document open: CheckQuiet refuses at once with "no document", and Result
        // holds the message shown to the user, prefixed by "said".
        var none = (ICynonix)Ui.Word(null).ComAddIn.Object;
        Assert.Equal("no document", none.CheckQuiet("ed-x"));
        Assert.Equal("said פתחו את המסמך שרוצים לבדוק, ולחצו שוב.", none.Result());
    }

    [Fact]
    public void StopInTheProgressWindowCancels()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
        // A saved key lets the ribbon button start a check without a sign-in prompt.
        File.WriteAllText(KeyFile, Svc.NewKey());
        var h = Ui.Word(Text);
        Ui.Run(() => h.Press("cynonixCheck"));
        var p = Ui.Dialog(f => f is Progress && f.Visible);
        // Waits until the progress text shows its starting 0:0 reading, so the window's only
        // button is pressed while the job is still running.
        Ui.Until(() => Ui.Run(() => All(p).Any(c => c.Text.StartsWith("בודק ציטוטים  0:0"))));
        Ui.Run(() => All(p).OfType<Button>().Single().PerformClick());
        Ui.Until(() => ((ICynonix)h.ComAddIn.Object).Result() == "cancelled");
    }

    [Fact]
    public void RibbonForWord16AndWord12()
    {
        var h = Ui.Word(Text);
        // Word 16 gets the 2009 customUI schema, a button in the text context menu and a pane
        // button wired to OnPane.
        Assert.Contains("xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\"", h.RibbonXml);
        Assert.Contains("<contextMenu idMso=\"ContextMenuText\"><button id=\"cynonixCtxContextMenuText\" label=\"המשיב: בדיקת הציטוט\" onAction=\"OnCtx\"", h.RibbonXml);
        Assert.Contains("onAction=\"OnPane\"", h.RibbonXml);
        // The callback runs before Show, so the host reports Word 12 when the add-in builds its
        // ribbon: the 2006 schema and no context menu.
        var old = Ui.Word(Text, w => w.App.Version = "12.0");
        Assert.Contains("xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\"", old.RibbonXml);
        Assert.DoesNotContain("contextMenu", old.RibbonXml);
        // The add-in logs its connection with the Word version and the connect mode, then the end
        // of startup.
        var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(KeyFile), "word.log"));
        Assert.Contains("connected, Word 16.0, mode 1", log);
        Assert.Contains("startup complete", log);
    }

    [Fact]
    public void PaneTogglesPerWindowAndOpensFromTheMenu()
    {
        var h = Ui.Word(Text);
        // Panes are found as child controls of the host form.
        Func<Pane[]> panes = () => Ui.Run(() => h.Controls.OfType<Pane>().ToArray());
        // The pane button toggles this window's one pane, docked right; the context-menu button
        // then opens it again.
        Ui.Run(() => h.Press("cynonixPane"));
        Assert.True(Ui.Run(() => panes().Single().Visible && panes()[0].Dock == DockStyle.Right));
        Ui.Run(() => h.Press("cynonixPane"));
        Assert.False(Ui.Run(() => panes().Single().Visible));
        Ui.Run(() => h.Press("cynonixCtxContextMenuText"));
        Assert.True(Ui.Run(() => panes().Single().Visible));
        var o = (ICynonix)h.ComAddIn.Object;
        // No page has loaded in the pane, so PaneEval answers "not ready" and the log mentions
        // WebView2.
        Assert.Equal("not ready", o.PaneEval("1"));
        Assert.Contains("WebView2", File.ReadAllText(Path.Combine(Path.GetDirectoryName(KeyFile), "word.log")));
        Assert.Equal("פתחו את המסמך שרוצים לבדוק, ולחצו שוב.", ((ICynonix)Ui.Word(null).ComAddIn.Object).ShowPane());
        // A WordAddin connected by hand through OnConnection, not loaded by the host, cannot show
        // a pane, and ShowPane returns a message instead.
        var bare = new WordAddin();
        Array none = new object[0];
        bare.OnConnection(h.App, 1, new COMAddIn(), ref none);
        Assert.Equal("ה-Word הזה לא מאפשר חלונית. השתמשו ב\"בדיקה מהירה\".", bare.ShowPane());
    }

    [Fact]
    public void CommentsFindTheQuoteWithinFourParagraphsElseThePararaph()
    {
        // Seven paragraphs: the near quote is three after paragraph 0 and the far one six after,
        // so only the near one lies within four paragraphs of it.
        var h = Ui.Word("פסקה אפס\nא\nב\nכאן \"ציטוט קרוב\" בפנים\nד\nה\nשם \"ציטוט רחוק\" בפנים");
        var doc = h.App.ActiveDocument;
        // Each note gives the paragraph index, the quote to look for and the comment text; both
        // point at paragraph 0.
        Func<string, object> note = q => new Dictionary<string, object> { { "para", 0 }, { "q", q }, { "text", "הערה" } };
        // Both notes become comments: the far quote falls back to the whole of paragraph 0, which
        // comes first in the document and so is listed first.
        Assert.Equal(2, Ui.Run(() => Cynonix.Comments.Write(h.App, doc, new List<object> { note("ציטוט קרוב"), note("ציטוט רחוק") })));
        Assert.Equal(new[] { "פסקה אפס", "ציטוט קרוב" }, doc.Comments.Cast<Comment>().Select(c => c.Scope.Text));
        // Write leaves screen updating on and the user name other than the add-in's author.
        Assert.True(h.App.ScreenUpdating);
        Assert.NotEqual(WordAddin.Author, h.App.UserName);
    }

    [Fact]
    public void ApiMessageReadsNoResponseJsonErrorAndOtherBodies()
    {
        int st;
        var url = Svc.Url + "/editor";
        // An unknown key: the service's error reply gives the message and status 401.
        var e = Assert.Throws<WebException>(() => Api.Get("job/x", "ed-unknown"));
        Assert.Equal("מפתח לא מוכר. היכנסו שוב.", Api.Message(e, out st));
        Assert.Equal(401, st);
        // A listener on the port after the service's answers 500 with a three-byte body.
        var l = new HttpListener(); l.Prefixes.Add("http://127.0.0.1:" + (new Uri(url).Port + 1) + "/"); l.Start();
        try
        {
            l.BeginGetContext(a => { var c = l.EndGetContext(a); c.Response.StatusCode = 500; var b = new byte[] { 60, 104, 62 }; c.Response.OutputStream.Write(b, 0, 3); c.Response.Close(); }, null);
            // Api reads CYNONIX_EDITOR_URL for its base address, so setting it here sends Api.Get
            // to the listener; finally restores the service address.
            Environment.SetEnvironmentVariable("CYNONIX_EDITOR_URL", "http://127.0.0.1:" + (new Uri(url).Port + 1) + "/editor");
            e = Assert.Throws<WebException>(() => Api.Get("job/x", "k"));
            // This body yields no message of its own, so the WebException's message is used, while
            // the status is still read.
            Assert.Equal(e.Message, Api.Message(e, out st));
            Assert.Equal(500, st);
            // After Stop nothing answers: status 0 and the no-connection text, with the reason in
            // parentheses.
            l.Stop();
            e = Assert.Throws<WebException>(() => Api.Get("job/x", "k"));
            Assert.StartsWith("אין חיבור לשרת (", Api.Message(e, out st));
            Assert.Equal(0, st);
        }
        finally { Environment.SetEnvironmentVariable("CYNONIX_EDITOR_URL", url); l.Close(); }
    }
}
