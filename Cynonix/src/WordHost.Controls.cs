/*
 * Sets and reads Word content-control properties, range highlights, hyperlinks, revision tracking
 * and the document path through late-bound dynamic calls. These calls work on a shared document
 * and a control table indexed by integer id. Deleting a control and adding a hyperlink call
 * Changing() before they edit the document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Cynonix
{
    public partial class WordHost
    {
        // ----- properties writer --------------------------------------------
        public void CcSet(int id, string prop, string value)
        {
            dynamic cc = ccs[id];
            // Only a failed "tag" write reaches the caller; a failure on any other property is
            // logged and the control keeps its old value.
            try
            {
                if (prop == "tag") cc.Tag = value;
                else if (prop == "title") cc.Title = value;
                else if (prop == "appearance") cc.Appearance = value == "Tags" ? 1 : value == "Hidden" ? 2 : 0; // wdContentControlTags:1, Hidden:2
                else if (prop == "color")
                {
                    // The colour must be six hex digits with an optional leading "#"; anything
                    // else, including null, fails to match and leaves the colour unchanged.
                    Match m = Regex.Match(value ?? "", @"^#?([0-9a-fA-F]{2})([0-9a-fA-F]{2})([0-9a-fA-F]{2})$");
                    // Packs the colour as red + green·256 + blue·65536, so "#FF8000" gives 255 +
                    // 128·256 = 33023.
                    if (m.Success) cc.Color = Convert.ToInt32(m.Groups[1].Value, 16) + Convert.ToInt32(m.Groups[2].Value, 16) * 256 + Convert.ToInt32(m.Groups[3].Value, 16) * 65536;
                }
            }
            catch (Exception e)
            {
                if (prop == "tag") throw;   // tag rejection must reach the page
                Log.Write("cc " + prop + ": " + e.Message);
            }
        }

        public void CcDelete(int id, bool keepContent)
        {
            Changing();
            ccs[id].Delete(!keepContent);   // Delete(true) also deletes content
        }

        public string CcByTag(string tag)
        {
            List<int> ids = new List<int>();
            // The ids come back as one JSON list, in the order the collection enumerates them.
            foreach (dynamic cc in doc.SelectContentControlsByTag(tag)) ids.Add(Cc(cc));
            return Json(ids);
        }

        public string CcAll()
        {
            List<int> ids = new List<int>();
            foreach (dynamic cc in doc.ContentControls) ids.Add(Cc(cc));
            return Json(ids);
        }

        // ----- highlight colour → Word native index ---------------------------
        public void Highlight(int id, string color)
        {
            string nm = color ?? "";
            // Null or empty clears the highlight (0); an unrecognised name falls back to 7, the
            // same index as Yellow.
            int idx = nm == "" ? 0 : nm == "Yellow" ? 7 : nm == "Turquoise" ? 3 : nm == "Pink" ? 5
                : nm == "BrightGreen" ? 4 : nm == "Gray25" ? 16 : 7;
            Range(id).HighlightColorIndex = idx;
        }

        public void Hyperlink(int id, string url)
        {
            Changing();
            doc.Hyperlinks.Add(Range(id), url);
        }

        // Word's track-revisions flag
        public bool Track() { return (bool)doc.TrackRevisions; }
        public void SetTrack(bool on) { doc.TrackRevisions = on; }

        // the document's full name, or "" while it has not been saved
        public string Url()
        {
            return (string)doc.Path == "" ? "" : (string)doc.FullName;
        }

        static string VarName(string k)
        {
            // Each character other than a letter, digit or underscore becomes "_", so "a-b c"
            // yields "hm_a_b_c", and "a-b" and "a b" map to the same name.
            return "hm_" + Regex.Replace(k ?? "", "[^A-Za-z0-9_]", "_");
        }
    }
}
