/*
 * Inserts text next to or in place of the range found by id, or adds a Word comment to it, calling
 * Changing before each edit.
 */
namespace Cynonix
{
    public partial class WordHost
    {
        public int InsertText(int id, string text, string where)
        {
            Changing();
            // Duplicate lets r be resized without moving the range that Range returned.
            dynamic r = Range(id).Duplicate;
            int a = r.Start;
            int b = r.End;
            if (where == "Replace") { r.Text = text; return Put(r); }
            // For example, a=10 and text "abc" narrow r to 10..13, so it covers just the new text.
            if (where == "Start" || where == "Before") { r.InsertBefore(text); r.SetRange(a, a + text.Length); return Put(r); }
            // Any other where value inserts after the range.
            r.InsertAfter(text); r.SetRange(b, b + text.Length); return Put(r);
        }

        public void InsertComment(int id, string text) { Changing(); doc.Comments.Add(Range(id), text); }
    }
}
