using System;
using System.Collections.Generic;

namespace Cynonix {
    public partial class WordHost {
        public string Footnotes() {
            List<int> ranges = new List<int>();
            foreach (dynamic note in doc.Footnotes)
                ranges.Add(Put(note.Range));
            return Json(ranges);
        }

        public string Search(int id, string text, bool matchCase, bool wholeWord) {
            return Timed("Search", () => SearchIn(id, text, matchCase, wholeWord));
        }

        // Unicode letters and digits plus marks / apostrophes so Word-style
        // \b boundaries can be enforced when the Find engine is bypassed.
        private static bool WordChar(char c) {
            return char.IsLetterOrDigit(c) || c == '"' || c == '\'' || c == '\u05F4' || c == '\u05F3';
        }

        private string SearchIn(int id, string text, bool matchCase, bool wholeWord) {
            if (string.IsNullOrEmpty(text)) return "[]"; // empty pattern would match everywhere
            if (text.Length > 255)          // guard by UTF-16 units, not codepoints,
                                            // to match Word's own 255-unit Find limit
                throw new ArgumentException("SearchStringInvalidOrTooLong");
            Rg rg = Handle(id);
            // Stories whose text is available get an in-process scan (no COM round-trips).
            string story = StoryText(rg.Story);
            // "^^" is Word's escape for one literal caret and is unfolded here.
            // Any other caret in the pattern is left to Word's Find.
            string pat = text.Replace("^^", "\u0001");
            List<int> fast = new List<int>();
            // The in-memory scan needs the story text to cover the whole range and a pattern with
            // no Word special codes; otherwise Word's Find handles it.
            bool fastOk = story != null && rg.E <= story.Length && pat.IndexOf('^') < 0;
            if (fastOk) {
                pat = pat.Replace("\u0001", "^");
                StringComparison cmp = matchCase ? StringComparison.Ordinal
                                                 : StringComparison.OrdinalIgnoreCase;
                int i = rg.S;
                // The loop bound also stops once fewer than pat.Length units remain, so IndexOf is
                // never asked to search past rg.E and a match can never run beyond the range.
                while (i <= rg.E - pat.Length) {
                    int m = story.IndexOf(pat, i, rg.E - i, cmp);
                    if (m < 0) break;
                    int e = m + pat.Length;
                    // Whole-word checks look at the characters just outside the match in the full
                    // story text, not the range, so a match touching the range edge still fails if
                    // the word continues past it.
                    if (!wholeWord || ((m == 0 || !WordChar(story[m - 1]))
                                    && (e >= story.Length || !WordChar(story[e]))))
                        fast.Add(Span(rg.Story, m, e));
                    i = e; // next match starts where this one ends (Word semantics)
                    if (fast.Count > 2000) break; // safety cap
                }
                return Json(fast);
            }
            dynamic dupe = Range(id).Duplicate; // work on a copy; never move the caller's range
            dynamic find = dupe.Find;
            find.ClearFormatting();
            while ((bool)find.Execute(text, matchCase, wholeWord, false, false, false, true, 0, false)) {
                // Find can wrap or run past the range end, so any hit outside [S, E] ends the
                // loop.
                if ((int)dupe.Start < rg.S || (int)dupe.End > rg.E) break;
                // Each hit is stored as its own copy because dupe is moved by SetRange on the next
                // pass.
                fast.Add(Put(dupe.Duplicate));
                int adv = dupe.End;
                if (adv >= rg.E || fast.Count > 2000) break;
                dupe.SetRange(adv, rg.E); // next match starts where this ended
            }
            return Json(fast);
        }

        public int Edge(int id, string where) {
            Rg rg = Handle(id);
            switch (where) {
                case "Start": return Span(rg.Story, rg.S, rg.S);
                case "End": return Span(rg.Story, rg.E, rg.E);
                default: return Span(rg.Story, rg.S, rg.E);
            }
        }

        public int Expand(int a, int b) { return Timed("Expand", () => ExpandTo(a, b)); }

        private int ExpandTo(int a, int b) {
            Rg ra = Handle(a), rb = Handle(b);
            // Ranges in different stories have no common offsets, so a span between them is
            // rejected.
            if (ra.Story != rb.Story)
                throw new ArgumentException("InvalidArgument: expandTo across stories");
            // The result spans both ranges and any gap between them; for (5,9) and (12,20) it is
            // (5,20).
            return Span(ra.Story, Math.Min(ra.S, rb.S), Math.Max(ra.E, rb.E));
        }

        public void Select(int id) { Range(id).Select(); }
    }
}
