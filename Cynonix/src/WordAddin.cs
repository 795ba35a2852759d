// === המשיב — תוסף ל-Word ===
//
// רכיב COM: OnConnection/OnDisconnection +
// IRibbonExtensibility (כפתור בלשונית הבית ותפריט מקש ימני) + ICustomTaskPaneConsumer —
// חלונית בדיקה לכל חלון של Word, ובדיקה מהירה שכותבת את הממצאים כהערות במסמך.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace Cynonix
{
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Cynonix.WordAddin")]
    [ComVisible(true)]
    [ComDefaultInterface(typeof(ICynonix))]
    [Guid("2D7B5E3A-91C4-4F0B-8A6E-3C5D7F9A1B24")]
    public class WordAddin : IDTExtensibility2, IRibbonExtensibility, ICustomTaskPaneConsumer, ICynonix
    {
        public const string Author = "המשיב";

        /// <summary>
        /// The Word Application object received in OnConnection. Every call on it is late-bound
        /// through dynamic, and OnDisconnection sets it back to null.
        /// </summary>
        object app;             // Word.Application
        /// <summary>
        /// Stays null until Word calls CTPFactoryAvailable. ShowPaneHere refuses to create a pane
        /// while it is null.
        /// </summary>
        object ctpFactory;      // יצרן החלוניות (ICTPFactory)
        /// <summary>
        /// A hidden control created on the thread that runs Connect. Its handle is what lets OnUi
        /// and OnWord hand work over to that thread.
        /// </summary>
        Control ui;             // חוט ה-UI של Word
        public WordAddin() { Log.Write("created"); }
        /// <summary>
        /// Holds one task pane per Word window. The key is the window handle as text, or the
        /// caption when the handle can't be read. An entry is dropped when its pane object throws.
        /// </summary>
        readonly Dictionary<string, object> panes = new Dictionary<string, object>();
        /// <summary>
        /// Start sets this just before it launches the worker thread, and Done clears it. While it
        /// is set, Start returns "busy".
        /// </summary>
        bool busy;
        /// <summary>
        /// Static so that the static Say can see it. CheckQuiet sets it and Check clears it, so a
        /// later ribbon click shows dialogs again.
        /// </summary>
        static bool quiet;      // בדיקות: בלי דיאלוגים
        /// <summary>
        /// The last status, read through Result(): "running", "ok n of m", "error …", "cancelled"
        /// or "said …".
        /// </summary>
        static string result;
        static WordAddin()
        {
            // ספריות תלויות נטענות מהתיקייה של התוסף.
            result = "";
            // Registered once, in the static constructor, before any instance exists. A dependency
            // that fails to load is then looked up as a .dll next to this assembly.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                // Takes only the simple name, so a request such as "Foo, Version=…, Culture=…"
                // maps to Foo.dll whatever its version.
                var n = new System.Reflection.AssemblyName(e.Name).Name;
                var p = Path.Combine(
                    Path.GetDirectoryName(typeof(WordAddin).Assembly.Location), n + ".dll");
                // Returning null when the file is missing lets the normal load failure happen.
                return File.Exists(p) ? System.Reflection.Assembly.LoadFrom(p) : null;
            };
        }

        // === חיבור/ניתוק — IDTExtensibility2 ===

        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
        {
            // Logs the failure and rethrows it, so Word still sees that the connection failed.
            try { Connect(application, connectMode, addInInst); }
            catch (Exception e) { Log.Write("OnConnection: " + e); throw; }
        }
        void Connect(object application, int connectMode, object addInInst)
        {
            Log.Write("connecting");
            app = application;
            // Sets the add-in instance's Object property to this object, so COM clients that read
            // that property reach this class and its ICynonix methods. A failure here is only
            // logged.
            try { addInInst.GetType().InvokeMember("Object", System.Reflection.BindingFlags.SetProperty, null, addInInst, new object[] { this }); }
            catch (Exception e) { Log.Write("set Object: " + e); }
            // Safe turns a failed Version read into "? message" instead of stopping the
            // connection.
            Log.Write("connected, Word " + Safe(() => (string)((dynamic)app).Version) + ", mode " + connectMode);
            ui = new Control();
            // Forces the handle to be created on the current thread. Invoke and InvokeRequired
            // need an existing handle to know which thread to use.
            ui.CreateControl();                 // הידית ולולאת ההודעות של חוט ה-UI
            // The OR adds TLS 1.2 to the protocols already enabled and keeps the others. Any
            // failure is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }
        public void OnDisconnection(int removeMode, ref Array custom) { app = null; }
        public void OnAddInsUpdate(ref Array custom) { }
        public void OnStartupComplete(ref Array custom) { Log.Write("startup complete"); }
        public void OnBeginShutdown(ref Array custom) { }
        public string Version() { return "1"; }
        /// <summary>
        /// On failure the returned text starts with "?". ActivePane and ShowPaneHere use that
        /// prefix to tell that the handle read failed and fall back to the caption.
        /// </summary>
        static string Safe(Func<string> f) { try { return f(); } catch (Exception e) { return "? " + e.Message; } }

        // === סרגל ואפשרויות התוכנה — IRibbonExtensibility + ICTPConsumer ===

        public string GetCustomUI(string ribbonId)
        {
            Log.Write("GetCustomUI " + ribbonId);
            // Stays 0 if Version can't be read or parsed. For example, "16.0" gives 16, and "12.0"
            // gives 12, which selects the 2006 schema with no context menus.
            double ver = 0;
            try { double.TryParse((string)((dynamic)app).Version, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ver); }
            catch { }
            // תפריט־ההקשר (מקש ימני) זמין מ-Word 2010 (14.0). בגרסאות קודמות רק הרצועה.
            var ns = ver >= 14
                ? "http://schemas.microsoft.com/office/2009/07/customui"
                : "http://schemas.microsoft.com/office/2006/01/customui";

            // Stays empty below version 14, so the older schema never sees contextMenus.
            string ctx = "";
            if (ver >= 14)
            {
                string[] menus = { "ContextMenuText", "ContextMenuSpell", "ContextMenuGrammar" };
                // Each menu gets its own button, because ids must be unique. For example,
                // ContextMenuSpell gives the id "cynonixCtxContextMenuSpell", and all of them call
                // OnCtx.
                foreach (var m in menus)   // קודם הטקסט; כל תפריט חוזר על הפריט שלו
                    ctx += "<contextMenu idMso=\"" + m + "\">"
                        + "<button id=\"cynonixCtx" + m + "\" label=\"המשיב: בדיקת הציטוט\" onAction=\"OnCtx\" getImage=\"GetImage\"/>"
                        + "</contextMenu>";
                ctx = "<contextMenus>" + ctx + "</contextMenus>";
            }
            // The pane button takes its picture from the GetImage callback, while the quick-check
            // button uses a built-in Office icon.
            return "<customUI xmlns=\"" + ns + "\">"
                + "<ribbon><tabs><tab idMso=\"TabHome\">"
                + "<group id=\"cynonixGroup\" label=\"המשיב\">"
                + "<button id=\"cynonixPane\" label=\"בדיקת מקורות\" size=\"large\""
                + " onAction=\"OnPane\" getImage=\"GetImage\""
                + " screentip=\"המשיב — בדיקת מקורות\""
                + " supertip=\"פותח את חלונית המשיב: כל ציטוט במסמך נבדק מול הספרייה, וגם טיעונים שנכתבו בלי מקור. עוברים כרטיס-כרטיס, מתקנים ומוסיפים מראי-מקומות.\"/>"
                + "<button id=\"cynonixCheck\" label=\"בדיקה מהירה (הערות)\" imageMso=\"ReviewNewComment\""
                + " onAction=\"OnCheck\" screentip=\"בדיקה מהירה\""
                + " supertip=\"בלי החלונית: המסמך נבדק, והממצאים נכנסים אליו כהערות.\"/>"
                + "</group></tab></tabs></ribbon>"
                + ctx + "</customUI>";
        }
        /// <summary>
        /// If the "seal.png" resource is missing, the null stream makes the Bitmap constructor
        /// throw. The catch then returns null and the button appears without an image.
        /// </summary>
        public object GetImage(object control)
        {
            // החותם של המשיב, מתוך המשאבים של ההרכבה.
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("seal.png"))
                    return Pic.Of(new Bitmap(s));
            }
            catch { return null; }
        }
        /// <summary>
        /// The string from Check is discarded here; anything the user needs to see is shown through
        /// Say.
        /// </summary>
        public void OnCheck(object control) { Check(); }
        public void CTPFactoryAvailable(object factory)
        { ctpFactory = factory; Log.Write("task-pane factory"); }
        public void OnPane(object control)
        {
            // A non-empty string is an error text; an empty one means the pane was shown or
            // toggled.
            var res = ShowPane();
            if (res != "") Say(res, MessageBoxIcon.Information);
        }
        public void OnCtx(object control)
        {
            // מהתפריט: החלונית נפתחת תמיד (לא מתג), במצב תפריט.
            var res = OnUi(() => ShowPaneHere(true));
            if (res != "") Say(res, MessageBoxIcon.Information);
        }
        // === חלונית המשיב ===

        Pane ActivePane()
        {
            try
            {
                // Any failure, such as having no active window, lands in the catch and returns
                // null.
                var win = ((dynamic)app).ActiveWindow;
                // Must build the key exactly as ShowPaneHere does, or the lookup misses the pane
                // of this window.
                var key = Safe(() => ((int)((dynamic)win).Hwnd).ToString());
                if (key.StartsWith("?")) key = Safe(() => (string)((dynamic)win).Caption);
                object p;
                return panes.TryGetValue(key, out p) ? (Pane)((dynamic)p).ContentControl : null;
            }
            catch { return null; }
        }
        // לבדיקות: קריאת ה-DOM בחלונית הפתוחה / eval מקצה לקצה.
        public string PaneEval(string js)
        {
            // Runs on Word's UI thread through OnUi, because the pane control belongs to that
            // thread.
            return OnUi(() => { var p = ActivePane(); return p == null ? "no pane" : p.Eval(js); });
        }
        public string PaneLast()
        {
            return OnUi(() => { var p = ActivePane(); return p == null ? "no pane" : p.Last; });
        }
        // קריאות מחוט אחר מועברות לחוט ה-UI של Word.
        string OnUi(Func<string> f)
        {
            // Calls directly when no control exists yet or when already on the UI thread.
            // Otherwise Invoke blocks the caller until the delegate finishes, then returns its
            // string.
            if (ui == null || !ui.InvokeRequired) return f();
            return (string)ui.Invoke(f);
        }
        public string ShowPane()
        {
            return OnUi(() => ShowPaneHere(false));
        }
        // קליק: מתג הצגה/הסתרה. מקש ימני: הצגה וקפיצה במצב תפריט.
        string ShowPaneHere(bool menu)
        {
            object win;
            try { win = ((dynamic)app).ActiveWindow; }
            catch { return "פתחו את המסמך שרוצים לבדוק, ולחצו שוב."; }
            if (ctpFactory == null) return "ה-Word הזה לא מאפשר חלונית. השתמשו ב\"בדיקה מהירה\".";
            var key = Safe(() => ((int)((dynamic)win).Hwnd).ToString());
            if (key.StartsWith("?")) key = Safe(() => (string)((dynamic)win).Caption);
            object existing;
            if (panes.TryGetValue(key, out existing))
            {
                try
                {
                    // A ribbon click toggles visibility; a context-menu call only ever shows the
                    // pane.
                    if (!menu)
                    {
                        ((dynamic)existing).Visible = !(bool)((dynamic)existing).Visible;     // קליק: כפתור מתג
                    }
                    else
                    {
                        ((dynamic)existing).Visible = true;    // מהתפריט: פתיחה ותו לא
                        ((Pane)((dynamic)existing).ContentControl).Eval("window.menuJump && menuJump()");
                    }
                    return "";                             // ריק = הצלחה
                }
                catch { panes.Remove(key); }               // האובייקט מת
            }
            // חסר/מת: יוצרים חלונית חדשה.
            try
            {
                // Creates a pane hosting the control registered as "Cynonix.Pane", titled with
                // Author and attached to this window.
                dynamic p = ((dynamic)ctpFactory).CreateCTP("Cynonix.Pane", Author, win);
                p.DockPosition = (int)MsoCTPDockPosition.msoCTPDockPositionRight;
                p.Width = 440;
                var w = (Pane)p.ContentControl;
                // Set before the pane is shown and Init runs.
                if (menu) w.Query = "&from=menu";
                p.Visible = true;
                w.Init(app, ((dynamic)win).Document);
                // Stored only after every step succeeded, so a failed creation leaves no entry
                // behind.
                panes[key] = p;
                return "";          // ריק = הצלחה (אחרת היה מוצג ב-MessageBox)
            }
            catch (Exception e)
            {
                Log.Write("pane: " + e);
                return "החלונית לא נפתחה: " + e.Message;
            }
        }
        // === בדיקת מסמך, הערות ===

        public string CheckQuiet(string key)
        {
            // לבדיקות: בלי דיאלוגים, התוצאה נקראת ב-Result().
            return OnUi(() => { quiet = true; return Start(key); });
        }
        public string Result() { return result; }
        public string Check()
        {
            quiet = false;
            return Start(null);
        }
        string Start(string givenKey)
        {
            // Checked before anything else. A second click while a check is running does nothing.
            if (busy) return "busy";
            dynamic doc;
            try { doc = ((dynamic)app).ActiveDocument; }
            catch { Say("פתחו את המסמך שרוצים לבדוק, ולחצו שוב.", MessageBoxIcon.Information); return "no document"; }
            // When no key is passed in, Key.Get(false) supplies one. An empty key stops Start with
            // "no key".
            var key = givenKey ?? Key.Get(false);
            if (key == "") return "no key";
            byte[] bytes;
            try { bytes = Docx(doc); }
            catch (Exception e) { Say("לא הצלחתי לקרוא את המסמך מ-Word:\n" + e.Message, MessageBoxIcon.Error); return "read"; }
            // Set only after the document has been read, so an earlier failure never leaves busy
            // stuck on.
            busy = true;
            result = "running";
            // Created even in quiet mode but shown only when not quiet. Done closes it in both
            // cases.
            var form = new Progress((string)((dynamic)doc).Name);
            if (!quiet) form.Show();
            var run = new Run { Bytes = bytes, Name = (string)((dynamic)doc).Name, Key = key, Form = form };
            // The Cancel event only flags the run; Done checks the flag once the worker reports
            // back.
            form.Cancel += (s, e) => run.Cancelled = true;
            // A background thread, so it does not keep Word's process alive at exit.
            new Thread(() => run.Go(this, doc)) { IsBackground = true }.Start();
            return "";
        }
        byte[] Docx(dynamic doc)
        {
            return DocxOf(app, doc);
        }
        internal static byte[] DocxOf(object app, dynamic doc)
        {
            // עותק נסתר של התוכן נשמר כ-docx זמני; המסמך המקורי לא משתנה.
            var d = Path.Combine(Path.GetTempPath(), "cynonix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            var path = Path.Combine(d, "doc.docx");
            byte[] b;
            try
            {
                // A hidden blank document receives the copy, so the user's document is never saved
                // or altered.
                dynamic wrk = ((dynamic)app).Documents.Add(Visible: false);
                try
                {
                    // FormattedText carries the text together with its formatting into the copy.
                    wrk.Content.FormattedText = doc.Content.FormattedText;
                    wrk.SaveAs(path, 12);                          // wdFormatXMLDocument
                }
                finally
                {
                    // Close(0) closes without saving. Being in an inner finally, it also runs when
                    // SaveAs throws.
                    wrk.Close(0);
                }
                // Read before the outer finally deletes the folder.
                b = File.ReadAllBytes(path);
            }
            finally
            {
                // The temp folder is unique per call and goes in finally, so a failed copy or save
                // leaves none behind; a failure to delete it is ignored.
                try { Directory.Delete(d, true); } catch { }
            }
            return b;
        }
        // === הרצת הבדיקה ===

        internal void OnWord(Action a) { ui.BeginInvoke(a); }
        internal void Done(Run run, dynamic doc, Dictionary<string, object> res)
        {
            // Cleared first, so every branch below, including the early returns, leaves the add-in
            // free for a new check.
            busy = false;
            run.Form.Close();
            if (run.Error != null)
            {
                result = "error " + run.Status + " " + run.Error;
                if (quiet) return;
                // A 401 status reopens the key prompt instead of showing a message. A 402 shows
                // the error and then opens the plans page.
                if (run.Status == 401) Key.Get(true);
                else
                {
                    Say("הבדיקה לא הושלמה: " + run.Error, MessageBoxIcon.Error);
                    if (run.Status == 402)
                        System.Diagnostics.Process.Start("https://cynonix.example/editor/plans.html");
                }
                return;
            }
            // Checked only after the error branch, so an error takes precedence over a cancel.
            if (run.Cancelled) { result = "cancelled"; return; }
            var notes = res["notes"] as IList;
            int n;
            // Comments.Write returns how many comments it actually added.
            try { n = Comments.Write(app, doc, notes); }
            catch (Exception e)
            {
                result = "error comments " + e.Message;
                if (!quiet) Say("הבדיקה הסתיימה, אבל לא הצלחתי להוסיף את ההערות:\n" + e.Message, MessageBoxIcon.Error);
                return;
            }
            // For example, 3 comments written from 5 notes gives "ok 3 of 5", and a null list
            // counts as 0.
            result = "ok " + n + " of " + (notes == null ? 0 : notes.Count);
            if (quiet) return;
            Say(n == 0
                ? "הבדיקה הסתיימה: אין מה להעיר — כל הציטוטים נמצאו כמו שהם, עם מראה-מקום נכון."
                : "הבדיקה הסתיימה: " + n + " הערות במסמך (המחבר: «המשיב»).\nב«סקירה» ← «הבא» עוברים מהערה להערה.",
                MessageBoxIcon.Information);
        }
        internal static void Say(string text, MessageBoxIcon icon)
        {
            // In quiet mode the text is kept in result instead of a dialog, which is how tests
            // read messages.
            if (quiet) { result = "said " + text; return; }
            // RightAlign and RtlReading lay out the Hebrew text right-to-left.
            MessageBox.Show(text, Author, MessageBoxButtons.OK, icon,
                MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        }
    }
}
