/*
 * Gets and stores the per-user key that Api sends in the X-Editor-Key header. Get returns a
 * non-empty key from key.txt under the user's AppData folder. Otherwise it runs an e-mail sign-in
 * with input boxes: Login posts the address, then posts the address with a six-digit code, and the
 * key from the reply is saved to the file. Login resolves the service address the same way
 * Api.Site does, then strips a trailing /editor. Saved only reads the file and never prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace Cynonix
{
    /// <summary>Key stored in AppData, with a sign-in by e-mail.</summary>
    static class Key
    {
        static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CynonixEditor");
        static readonly string KeyFile = Path.Combine(Dir, "key.txt");

        public static string Saved()
        {
            // Any IO failure yields "" instead of an exception.
            try { return File.Exists(KeyFile) ? File.ReadAllText(KeyFile).Trim() : ""; } catch { return ""; }
        }

        // Returns the decoded answer; when the service refuses, the error text under "error".
        static Dictionary<string, object> Login(Dictionary<string, object> body)
        {
            var site = ((Environment.GetEnvironmentVariable("CYNONIX_EDITOR_URL") ?? "").TrimEnd('/'));
            if (site == "") site = ((Registry.GetValue(@"HKEY_CURRENT_USER\Software\CynonixEditor", "Site", null) as string) ?? "").TrimEnd('/');
            if (site == "") site = "https://checker.example/editor";
            // For example, a value ending in /editor/ first loses the slash and then /editor, so
            // the request goes to the site root plus /api/editor/login.
            if (site.EndsWith("/editor")) site = site.Substring(0, site.Length - "/editor".Length);
            var b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            var r = (HttpWebRequest)WebRequest.Create(site + "/api/editor/login");
            r.Method = "POST";
            r.ContentType = "application/json; charset=utf-8";
            r.ContentLength = b.Length;
            // A 60-second timeout, shorter than the five minutes Api uses.
            r.Timeout = 60000;
            // Only WebException is turned into an error entry. Other failures propagate to the
            // caller, for example a reply that is not a JSON object.
            try
            {
                using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var resp = r.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return Api.Json(sr.ReadToEnd());
            }
            catch (WebException e) { int st; return new Dictionary<string, object> { { "error", Api.Message(e, out st) } }; }
        }

        static string Str(Dictionary<string, object> j, string k)
        {
            // Returns "" for a null dictionary, a missing key or a non-string value, so callers
            // can compare the result with "".
            return (j != null && j.ContainsKey(k) && j[k] is string) ? (string)j[k] : "";
        }

        // Returns the saved key, or signs in with a code sent by e-mail; "" when cancelled.
        // again — the saved key was refused, so sign in anew.
        public static string Get(bool again)
        {
            // When again is true the file is ignored even if it exists. An empty or
            // whitespace-only file also falls through to sign-in.
            if (!again && File.Exists(KeyFile))
            {
                var k = File.ReadAllText(KeyFile).Trim();
                if (k != "") return k;
            }
            string q = again ? "הכניסה פגה או הופסקה. כתבו את כתובת המייל שלכם, ונשלח אליה קוד כניסה:"
                             : "כתבו את כתובת המייל שלכם, ונשלח אליה קוד כניסה (בכניסה הראשונה: 3 טיוטות חינם):";
            string key = "";
            // The loop repeats until a key is obtained. Only an empty answer at the address prompt
            // leaves it with "".
            while (key == "")
            {
                string a = Interaction.InputBox(q, "המשיב", "", -1, -1).Trim();
                if (a == "") return "";                        // cancelled
                // An answer starting with ed- is taken as the key itself and saved without any
                // check by the service.
                if (a.StartsWith("ed-")) { key = a; break; }   // someone who already knows the key
                if (!Regex.IsMatch(a, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { q = "הכתובת לא תקינה. כתבו את כתובת המייל שלכם:"; continue; }

                var j = Login(new Dictionary<string, object> { { "email", a } });
                string err = Str(j, "error");
                // Any error returns to the address prompt with the error text, except one
                // containing the Hebrew phrase checked here. That one goes on to the code prompt
                // like a success.
                if (err != "" && !err.Contains("כבר נשלח")) { q = err + "\n\nכתבו את כתובת המייל שלכם:"; continue; }

                string msg = "שלחנו קוד בן 6 ספרות אל " + a + " (בדקו גם בספאם). הקלידו אותו כאן:";
                // Each address gets up to five code attempts. An empty entry or a cancel ends
                // early. After each failure, the service's error text is shown above the prompt.
                for (int i = 0; i < 5 && key == ""; i++)
                {
                    // All non-digits are removed, so an entry such as 123 456 is sent as 123456.
                    string code = Regex.Replace(Interaction.InputBox(msg, "המשיב", "", -1, -1), @"\D", "");
                    if (code == "") break;
                    var r = Login(new Dictionary<string, object> { { "email", a }, { "code", code } });
                    key = Str(r, "key").Trim();
                    if (key == "") msg = Str(r, "error") + "\n\nהקלידו את הקוד מהמייל:";
                }
                // After five failures or a cancel, the address prompt returns and asks for a new
                // code.
                if (key == "") q = "כתבו את כתובת המייל שלכם, ונשלח קוד חדש:";
            }
            Directory.CreateDirectory(Dir);
            // The key is written as ASCII, so any non-ASCII character would be stored as '?'.
            File.WriteAllText(KeyFile, key, Encoding.ASCII);
            // Only after a repeated sign-in is the user told to press the check button again.
            if (again) WordAddin.Say("נכנסתם. לחצו שוב \"בדיקת מקורות\".", MessageBoxIcon.Asterisk);
            return key;
        }
    }
}
