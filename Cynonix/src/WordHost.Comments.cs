/*
 * Reads and edits a Word document through late-bound COM calls keyed by integer ids. It collects
 * the texts of comments that overlap a range, adds a footnote or content control at a range, and
 * reads a content control's tag or title. InsertFootnote and CcAdd call Changing before they alter
 * the document.
 */
using System;
using System.Collections.Generic;

namespace Cynonix
{
    public partial class WordHost
    {
        /// <summary>texts of comments whose anchors overlap the range's span in the same story -> JSON array of strings</summary>
        public string Comments(int id)
        {
            dynamic r = Range(id);
            int start = r.Start;
            int end = r.End;
            int story = r.StoryType;
            var parts = new List<string>();
            foreach (var c in doc.Comments)
            {
                try
                {
                    dynamic sc = c.Scope;
                    // Each story numbers its own character positions, so offsets are compared only
                    // within the same story.
                    if ((int)sc.StoryType != story) continue;
                    // Half-open overlap: a scope of 10–20 matches a range of 15–30, but a scope of
                    // 5–15 does not, because it ends exactly where the range starts.
                    if ((int)sc.Start < end && (int)sc.End > start)
                        parts.Add(Str((string)c.Range.Text));
                }
                catch { /* broken/empty comment anchors are skipped, not fatal */ }
            }
            return "[" + string.Join(",", parts) + "]";
        }

        public void InsertFootnote(int id, string text) { Changing(); doc.Footnotes.Add(Range(id), Type.Missing, text); }

        public int CcAdd(int id) { Changing(); return Cc(doc.ContentControls.Add(0, Range(id))); }

        public string CcGet(int id, string prop)
        {
            dynamic c = ccs[id];
            switch (prop)
            {
                case "tag": return (string)c.Tag ?? "";
                case "title": return (string)c.Title ?? "";
                // Unknown property names return an empty string instead of failing.
                default: return "";
            }
        }
    }
}
