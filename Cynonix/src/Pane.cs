/*
 * Hosts a web-based editor inside a Word task pane through WebView2 and gives page script access
 * to Word's Application and Document objects. The control first shows a placeholder label. Init
 * then builds the WebView2 environment, registers a host object and a startup script, answers
 * Office.js requests locally, keeps navigation on the editor site and sends other addresses to the
 * user's browser, and finally starts a selection poll. PollSelection tells the page when the
 * selection in this pane's document moves. Eval runs script without waiting and leaves its outcome
 * in Last. Both do nothing until Init has succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Cynonix
{
    /// <summary>The task-pane control: the editor in Word, hosted in WebView2 with a script shim.</summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch), ProgId("Cynonix.Pane"), Guid("5E8A1C2B-7D4F-4B39-A6E1-0C9D2F3B4A57")]
    public class Pane : UserControl
    {
        /// <summary>
        /// Stays null until Init creates it, and Eval and PollSelection check for that before using
        /// it.
        /// </summary>
        WebView2 web;
        dynamic app, doc;
        Timer selTimer;
        /// <summary>
        /// Holds the last seen selection key, so a selection that has not moved posts no message.
        /// </summary>
        string lastSel = "";
        readonly Label note = new Label();
        /// <summary>
        /// Last holds the outcome of the latest Eval: "pending" while it runs, then the script's
        /// result or "error " plus a message. Query is appended right after host=word2016, so the
        /// page reads it as more query text.
        /// </summary>
        internal string Last = "", Query = "";

        public Pane()
        {
            BackColor = Color.FromArgb(253, 250, 240);
            note.Dock = DockStyle.Fill;
            note.TextAlign = ContentAlignment.MiddleCenter;
            note.RightToLeft = RightToLeft.Yes;
            note.Font = new Font("Segoe UI", 10);
            note.Text = "טוען את המשיב…";
            // The label stays until Init either replaces it with the WebView2 or writes an error
            // into it.
            Controls.Add(note);
        }

        internal static string Folder { get { return Path.GetDirectoryName(typeof(Pane).Assembly.Location); } }

        /// <summary>Called by the add-in with the WORD Application and Document objects.</summary>
        async internal void Init(object application, object document)
        {
            app = application; doc = document;
            // The awaits below resume through the current synchronization context, so installing a
            // WinForms one makes the code after each await run on the UI thread that owns these
            // controls.
            if (!(System.Threading.SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try {
                string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CynonixEditor", "WebView2");
                // The loader DLL is taken from the x64 or x86 subfolder, matching the bitness of
                // the Word process.
                CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(Folder, Environment.Is64BitProcess ? "x64" : "x86"));
                var env = await CoreWebView2Environment.CreateAsync(null, data);
                web = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(web);
                await web.EnsureCoreWebView2Async(env);
                var cw = web.CoreWebView2;
                // DevTools turn on when either the environment variable or the registry value
                // equals "1".
                cw.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("CYNONIX_DEVTOOLS") == "1"
                                                 || (Registry.GetValue("HKEY_CURRENT_USER\\Software\\CynonixEditor", "DevTools", null) as string) == "1";
                cw.Settings.IsStatusBarEnabled = false;
                cw.AddHostObjectToScript("word", new WordHost(app, doc));
                // This is awaited before Navigate, so the shim is registered before the first page
                // document is created.
                await cw.AddScriptToExecuteOnDocumentCreatedAsync(Shim());
                // Office.js is not needed here, so its requests are answered locally with an empty script.
                cw.AddWebResourceRequestedFilter("https://appsforoffice.microsoft.com/*", CoreWebView2WebResourceContext.All);
                // Every request that matches the filter gets the same 200 response with a script
                // body that is only a comment.
                cw.WebResourceRequested += (s, e) => {
                    e.Response = cw.Environment.CreateWebResourceResponse(
                        new MemoryStream(Encoding.UTF8.GetBytes("/* cynonix: office.js not needed */")), 200, "OK",
                        "Content-Type: application/javascript");
                };
                cw.NewWindowRequested += (s, e) => { e.Handled = true; Open(e.Uri); };
                cw.NavigationStarting += (s, e) => {
                    // Addresses outside the SiteUrl prefix, other than about: pages, are cancelled
                    // here and handed to Open instead.
                    if (!e.Uri.StartsWith(SiteUrl(), StringComparison.OrdinalIgnoreCase) && !e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; Open(e.Uri); }
                };
                cw.Navigate(SiteUrl() + "/taskpane.html?host=word2016" + Query);
                // The label is removed only after setup has reached navigation, so if anything
                // throws earlier it is still there to show the error.
                Controls.Remove(note);
                selTimer = new Timer { Interval = 700 };
                selTimer.Tick += (s, e) => PollSelection();
                selTimer.Start();
                Log.Write("pane ready, WebView2 " + env.BrowserVersionString);
            } catch (Exception e) {
                Log.Write("pane: " + e);
                note.Text = e is WebView2RuntimeNotFoundException
                    ? "כדי להציג את החלונית צריך את רכיב Microsoft Edge WebView2.\nאפשר להשתמש בינתיים ב\"בדיקה מהירה\" — הממצאים נכנסים כהערות."
                    : "החלונית לא נטענה: " + e.Message;
            }
        }

        /// <summary>Evaluates script in the pane.</summary>
        internal string Eval(string js)
        {
            if (web == null || web.CoreWebView2 == null) return "not ready";
            // Returns at once. Callers read Last later and can tell the script has finished once
            // Last stops being "pending".
            Last = "pending";
            if (!(System.Threading.SynchronizationContext.Current is WindowsFormsSynchronizationContext))
                System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var sc = TaskScheduler.FromCurrentSynchronizationContext();
            // The continuation runs on the UI context. On success Last gets the script's result as
            // ExecuteScriptAsync returns it.
            web.CoreWebView2.ExecuteScriptAsync(js).ContinueWith(t => { Last = t.IsFaulted ? "error " + t.Exception.InnerException.Message : t.Result; }, sc);
            return "";
        }

        void PollSelection()
        {
            try {
                if (web == null || web.CoreWebView2 == null || !Visible) return;
                var sel = app.Selection;
                string id  = (string)sel.Document.FullName;
                string me  = (string)doc.FullName;
                if (id != me) return;   // the selection is in another document
                // For example, start 10, end 25 and story type 1 give the key "10:25:1". A change
                // in any of the three counts as a move.
                string key = sel.Start + ":" + sel.End + ":" + sel.StoryType;
                if (key == lastSel) return;
                lastSel = key;
                // This only signals a change. The page reads the actual selection through the host
                // object.
                web.CoreWebView2.PostWebMessageAsString("selection");   // value is read back through WordHost.Sel
            } catch { /* Word busy; the next tick will try again */ }
        }

        /// <summary>Site URL: where the editor is served. Defaults to the deployment; overridable
        /// (CYNONIX_EDITOR_URL env var or the registry key).</summary>
        internal static string SiteUrl()
        {
            string u = Environment.GetEnvironmentVariable("CYNONIX_EDITOR_URL");
            if (string.IsNullOrEmpty(u)) u = Registry.GetValue("HKEY_CURRENT_USER\\Software\\CynonixEditor", "Site", null) as string;
            // Trailing slashes are trimmed, so appending "/taskpane.html" gives a single slash.
            return string.IsNullOrEmpty(u) ? "https://cynonix.example/editor" : u.TrimEnd('/');
        }
        /// <summary>Opens a page in the user's own browser.</summary>
        internal static void Open(string uri)
        {
            Uri target;
            // Only absolute http or https addresses reach the shell. Anything else is logged and
            // dropped.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out target)
                || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                Log.Write("open " + uri + ": not a web address");
                return;
            }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception e) { Log.Write("open " + uri + ": " + e.Message); }
        }

        static string Shim()
        {
            using (var s = typeof(Pane).Assembly.GetManifestResourceStream("shim.js"))
            using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops further PollSelection calls before the WebView2 is
            // released.
            if (disposing) { if (selTimer != null) selTimer.Dispose(); if (web != null) web.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
