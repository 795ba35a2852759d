/*
 * Maps handle ids to text and paragraph spans of a Word document, where each handle carries a
 * story number and start and end offsets. Paragraph lookups first split the cached story text and
 * keep those splits per story. They fall back to asking Word through late-bound calls when the
 * split can't be trusted or finds nothing.
 */
using System;
using System.Collections.Generic;

namespace Cynonix {

    public partial class WordHost {

        public int Sel() {
            return Put(app.Selection.Range);
        }

        public string Text(int id) { return Timed("Text", delegate(){ return TextOf(id); }); }

        string TextOf(int id) {
            Rg e = Handle(id);
            string story = StoryText(e.Story);
            // The length check guards Substring when the cached text is shorter than the handle's
            // end; either path strips \x07 characters.
            if (story != null && e.E <= story.Length)
                return story.Substring(e.S, e.E - e.S).Replace("\x07", "");
            return ((string)Range(id).Text ?? "").Replace("\x07", "");
        }

        public string Story(int id) {
            switch (Handle(id).Story) {
                case 1: return "MainDoc";
                case 2: return "Footnote";
                case 3: return "Endnote";
                case 4: return "Comment";
                default: return "Other";
            }
        }

        int Para(object p) {
            object r0 = p.GetType().InvokeMember("Range", System.Reflection.BindingFlags.GetProperty, null, p, null);
            // Works on a duplicate so that SetRange below trims a copy and leaves the paragraph's
            // own range unchanged.
            object r = r0.GetType().InvokeMember("Duplicate", System.Reflection.BindingFlags.GetProperty, null, r0, null);
            int start = (int)r.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, r, null);
            int end = (int)r.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, r, null);
            string t = (string)r.GetType().InvokeMember("Text", System.Reflection.BindingFlags.GetProperty, null, r, null) ?? "";
            // Drops one trailing paragraph mark or \x07 from a non-empty range, so the stored span
            // covers only the paragraph's content.
            if (end > start) {
                if (t.EndsWith("\r") || t.EndsWith("\x07"))
                    r.GetType().InvokeMember("SetRange", System.Reflection.BindingFlags.InvokeMethod, null, r,
                        new object[] { start, end - 1 });
            }
            return Put(r);
        }

        /// <summary>
        /// Splits the story text on '\r' alone, then on '\r' and form feed, and takes the first
        /// split whose count equals Word's paragraph count. If that count can't be read (-1) or
        /// neither split matches, null is cached, so later calls go straight to the Word fallback.
        /// Each entry is {start, end} with end at the mark, so "ab\rcd" gives {0,2},{3,5}.
        /// </summary>
        List<int[]> Paras(int story) {
            List<int[]> paras;
            if (storyParas.TryGetValue(story, out paras)) return paras;
            paras = null;
            string text = StoryText(story);
            if (text != null) {
                int count = -1;
                try {
                    count = (int)doc.StoryRanges.Item(story).Paragraphs.Count;
                } catch {}
                char[][] enders = new char[][] { new char[] { '\r' }, new char[] { '\r', '\x0c' } };
                for (int e = 0; e < enders.Length; e++) {
                    List<int[]> ps = new List<int[]>();
                    int i = 0;
                    while (i < text.Length) {
                        int j = text.IndexOfAny(enders[e], i);
                        int end = (j < 0) ? text.Length : j;
                        ps.Add(new int[] { i, end });
                        i = end + 1;
                    }
                    if (ps.Count == count) { paras = ps; break; }
                }
                if (paras == null) Log.Write("paragraphs by Word: story " + story + " text gives other counts than " + count);
            }
            storyParas[story] = paras;
            return paras;
        }

        // The paragraphs overlapping a range.
        List<int> ParaList(int id) {
            Rg e = Handle(id);
            List<int[]> paras = Paras(e.Story);
            List<int> ps = new List<int>();
            if (paras != null && e.E <= StoryText(e.Story).Length) {
                // binary search for the first paragraph reaching the ID
                int lo = 0, hi = paras.Count - 1;
                // On an empty list hi is -1 and nothing gets added, so the Word fallback runs.
                // With {0,2},{3,5} and start 3, mid 0 ends at 2 < 3, so lo becomes 1.
                while (lo < hi) {
                    int mid = (lo + hi) / 2;
                    if (paras[mid][1] < e.S) lo = mid + 1;
                    else hi = mid;
                }
                for (int i = lo; i < paras.Count; i++) {
                    int[] p = paras[i];
                    // A range ending at 3 over {0,2},{3,5} yields only the first paragraph. An
                    // empty range at a paragraph start still keeps that paragraph, since index lo
                    // is always added.
                    if (i > lo && (p[0] > e.E || (p[0] == e.E && e.E > e.S))) break;
                    ps.Add(Span(e.Story, p[0], p[1]));
                }
                if (ps.Count > 0) return ps;
            }
            // Runs when spans are unavailable, the handle's end lies past the cached text, or
            // nothing matched; each Word paragraph is trimmed and registered.
            foreach (object p in Range(id).Paragraphs)
                ps.Add(Para(p));
            return ps;
        }

        public string Paragraphs(int id) {
            return Timed("Paragraphs", delegate(){ return Json(ParaList(id)); });
        }

        /// <summary>
        /// Returns the first paragraph unless which is exactly "last".
        /// </summary>
        public int ParaEdge(int id, string which) { List<int> ps = ParaList(id); return (which == "last") ? ps[ps.Count - 1] : ps[0]; }
    }

}
