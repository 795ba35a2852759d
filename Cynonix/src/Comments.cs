/*
 * Adds notes to a Word document as comments through late-bound COM calls. Write first removes
 * comments by WordAddin.Author and records paragraph offsets, which Place uses to anchor each
 * note. Place anchors on the note's quoted text near its paragraph, or else on the paragraph
 * itself. The application's user name, initials and screen updating are swapped only while
 * comments are added, then restored in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;

namespace Cynonix {
    internal static class Comments {
        // Write each note as a true Word comment anchored by quote or paragraph;
        // comments left by an earlier run under our reviewer name are removed first.
        public static int Write(dynamic app, dynamic doc, IList notes) {
            int n = (int)doc.Comments.Count;
            // Counting down keeps the 1-based indices of the comments not yet visited valid after
            // a deletion.
            for (int i = n; i >= 1; i--) {
                dynamic c = doc.Comments[i];
                try { if ((string)c.Author == WordAddin.Author) c.Delete(); } catch { }
            }
            if (notes == null || notes.Count == 0) return 0;
            List<int> starts = new List<int>(), ends = new List<int>();
            foreach (dynamic p in doc.Paragraphs) { starts.Add((int)p.Range.Start); ends.Add((int)p.Range.End); }
            string uname = (string)app.UserName, uinit = (string)app.UserInitials;
            bool scr = (bool)app.ScreenUpdating;
            int placed = 0;
            try {
                app.UserName = WordAddin.Author; app.UserInitials = "ה";
                app.ScreenUpdating = false;
                foreach (object o in notes) {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // A missing or non-int "para" gives -1, which Place treats as paragraph 0.
                    int para = d.ContainsKey("para") && d["para"] is int ? (int)d["para"] : -1;
                    string q = d.ContainsKey("q") ? (string)d["q"] : "";
                    // A note without "text" throws here; finally still restores the user settings.
                    string text = (string)d["text"];
                    dynamic rng = Place(doc, starts, ends, para, q);
                    if (rng == null) continue;
                    doc.Comments.Add(rng, text);
                    placed++;
                }
            } finally {
                app.UserName = uname; app.UserInitials = uinit;
                app.ScreenUpdating = scr;
            }
            return placed;
        }

        static object Place(dynamic doc, List<int> starts, List<int> ends, int para, string q) {
            if (starts.Count == 0) return null;
            // With 10 paragraphs, para 50 clamps to 9.
            int p = Math.Max(0, Math.Min(para < 0 ? 0 : para, starts.Count - 1));
            if (!string.IsNullOrEmpty(q)) {
                string needle = q.Length > 120 ? q.Substring(0, 120) : q;
                // The search window spans up to four paragraphs on each side; with p = 2 it covers
                // paragraphs 0 to 6.
                int ws = starts[Math.Max(0, p - 4)], we = ends[Math.Min(starts.Count - 1, p + 4)];
                dynamic search = doc.Range(ws, we);
                dynamic f = search.Find;
                f.ClearFormatting();
                f.Text = needle;
                f.MatchWildcards = false;
                f.Forward = true;
                f.Wrap = 0;
                // On success Execute narrows search to the matched text, so the comment anchors on
                // the quote.
                try { if ((bool)f.Execute()) return search; } catch { }
            }
            // The fallback drops the paragraph's last character, and Max keeps the end from
            // falling before the start.
            return doc.Range(starts[p], Math.Max(starts[p], ends[p] - 1));
        }
    }
}
