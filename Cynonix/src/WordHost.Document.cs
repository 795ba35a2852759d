/*
 * Stores named values as Word document variables, exports the document as base64 docx, and
 * forwards URL opening and key lookup elsewhere.
 */
using System;

namespace Cynonix
{
    public partial class WordHost
    {
        class Rg { public object Com; public int Story = -1; public int S = -1, E = -1; }

        public string VarGet(string k)
        {
            string nm = VarName(k);
            // Linear scan on the mapped name; a missing variable returns an empty string, the same
            // as an empty value.
            foreach (dynamic v in doc.Variables)
                if ((string)v.Name == nm) return (string)v.Value;
            return "";
        }

        public void VarSet(string k, string value)
        {
            string nm = VarName(k);
            // Overwrites an existing variable before falling back to adding, so repeated calls
            // update rather than add again.
            foreach (dynamic v in doc.Variables)
                if ((string)v.Name == nm) { v.Value = value; return; }
            doc.Variables.Add(nm, value);
        }

        public string Docx()
        {
            return Convert.ToBase64String(WordAddin.DocxOf(app, doc));
        }

        public void Open(string url) { Pane.Open(url); }
        public string Key() { return Cynonix.Key.Saved(); }
        public string Theme() { return "#ffffff"; }
    }
}
