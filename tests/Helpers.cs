/*
 * Shared fixtures: Ui owns one STA thread running a WinForms message loop on which every Word
 * object is created and called, and Svc starts the service on a loopback port and issues keys
 * through its login. Tests hand work to that thread with Ui.Run and poll for results from the test
 * thread with Ui.Until. Tests run one at a time because both classes hold process-wide state, the
 * CYNONIX_EDITOR_URL environment variable among it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Word's UI thread: a message loop that the tests hand their work to.
static class Ui
{
    static Control ctl;
    static Ui()
    {
        var ready = new ManualResetEvent(false);
        Control c = null;   // not ctl: the thread may not touch Ui while its static constructor runs
        // The control's handle is created on the new thread before the event is set, so later
        // Invoke calls through it run on that thread's loop.
        var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        // COM objects and WinForms UI here need a single-threaded apartment.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.WaitOne();
        ctl = c;
    }
    /// <summary>
    /// Invoke blocks until the delegate has run on the loop and passes its exception back to the
    /// caller.
    /// </summary>
    public static T Run<T>(Func<T> f) { return (T)ctl.Invoke(f); }
    public static void Run(Action a) { ctl.Invoke(a); }
    public static void Until(Func<bool> f, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        // f runs on the caller's thread, checked every 100 ms, so UI reads inside it must go
        // through Run; the test fails once the deadline passes.
        while (!f()) { Assert.True(DateTime.Now < end, "timed out"); Thread.Sleep(100); }
    }
    // the stand-in Word with the add-in loaded, as WINWORD.exe starts it, against the stand-in service
    public static Word.Host Word(string text, Action<Word.Host> before = null)
    {
        Assert.NotNull(Svc.Url);
        string doc = null;
        // Null text opens Word with no document; any other text goes to a new temp .txt file.
        if (text != null) { doc = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt"); File.WriteAllText(doc, text); }
        // before runs ahead of Show, so a test can change the host first, as the Word 12 ribbon
        // test does with App.Version.
        return Run(() => { var h = new Word.Host(typeof(Cynonix.WordAddin).Assembly.Location, doc); if (before != null) before(h); h.Show(); return h; });
    }
    /// <summary>
    /// Polls the open forms on the UI thread until one matches, and returns it.
    /// </summary>
    public static Form Dialog(Func<Form, bool> f) { Form d = null; Until(() => (d = Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f))) != null); return d; }
}

// the service stand-in, on a free port of this machine
static class Svc
{
    public static readonly Service S;
    public static readonly string Url;
    static Svc()
    {
        // Port 0 makes the system pick a free port, which is released and then given to the
        // service.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        S = new Service(port);
        Url = "http://127.0.0.1:" + port;
        // Points the add-in's Api at this service for the whole process.
        Environment.SetEnvironmentVariable("CYNONIX_EDITOR_URL", Url + "/editor");
    }
    public static string Post(string path, byte[] body, string key = null)
    {
        using (var w = new WebClient())
        {
            if (key != null) w.Headers["X-Editor-Key"] = key;
            return Encoding.UTF8.GetString(w.UploadData(Url + path, body));
        }
    }
    public static string NewKey()
    {
        var mail = Guid.NewGuid().ToString("N") + "@example.org";
        // Login takes two posts: the email alone makes the service issue a code, readable from
        // S.Codes, then the email with that code returns JSON holding the key.
        Post("/api/editor/login", Encoding.UTF8.GetBytes("{\"email\":\"" + mail + "\"}"));
        var r = Post("/api/editor/login", Encoding.UTF8.GetBytes("{\"email\":\"" + mail + "\",\"code\":\"" + S.Codes[mail] + "\"}"));
        return (string)Cynonix.Api.Json(r)["key"];
    }
}
