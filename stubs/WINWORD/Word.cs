// Stand-in for Microsoft Word's object model (Word.Application and what hangs off it), only the
// members that the add-in calls. Not Word: a plain host so that the add-in's code can run here.
// Stories as Word numbers them (1 main text, 2 footnotes, 4 comments); ranges move with edits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Word
{
    public class Application
    {
        internal readonly List<Document> docs = new List<Document>();
        internal Document active;
        internal Window window;
        public Application() { Documents = new Documents(this); Selection = new Selection(this); }
        public string Version { get; set; } = "16.0";
        public Documents Documents { get; private set; }
        public Selection Selection { get; private set; }
        public bool ScreenUpdating { get; set; } = true;
        /// <summary>
        /// Does nothing here, whereas Word redraws the screen.
        /// </summary>
        public void ScreenRefresh() { }
        public string UserName { get; set; } = Environment.UserName;
        public string UserInitials { get; set; } = "";
        public Document ActiveDocument { get { if (active == null) throw NoDoc(); return active; } }
        /// <summary>
        /// One Window object serves every document here, whereas Word gives each document its own
        /// window.
        /// </summary>
        public Window ActiveWindow { get { if (active == null) throw NoDoc(); return window ?? (window = new Window(this)); } }
        static COMException NoDoc() { return new COMException("This command is not available because no document is open.", unchecked((int)0x800A1098)); }
        public Document Open(string path)
        {
            var d = new Document(this) { FullName = System.IO.Path.GetFullPath(path) };
            d.Name = System.IO.Path.GetFileName(d.FullName); d.Path = System.IO.Path.GetDirectoryName(d.FullName);
            // Only paragraph text is loaded; comments, footnotes and formatting in a .docx are
            // left out, unlike Word.
            var paras = path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ? Docx.Read(File.ReadAllBytes(path)) : File.ReadAllLines(path);
            d.Insert(1, 0, string.Concat(paras.Select(p => p + "\r")));
            docs.Add(d); active = d;
            return d;
        }
    }

    public class Window
    {
        readonly Application app;
        /// <summary>
        /// Gives 1 until the host window supplies its handle; in Word, Hwnd is always the real
        /// window handle.
        /// </summary>
        internal Func<int> handle = () => 1;
        internal Window(Application a) { app = a; }
        public int Hwnd { get { return handle(); } }
        public string Caption { get { return app.ActiveDocument.Name + " - Word"; } }
        public Document Document { get { return app.ActiveDocument; } }
    }

    public class Documents
    {
        readonly Application app;
        internal Documents(Application a) { app = a; }
        /// <summary>
        /// Template, NewTemplate and DocumentType are ignored here, whereas Word uses them.
        /// </summary>
        public Document Add(object Template = null, object NewTemplate = null, object DocumentType = null, bool Visible = true)
        {
            var d = new Document(app) { Name = "Document" + (app.docs.Count + 1) };
            d.FullName = d.Name;
            d.Insert(1, 0, "\r");
            app.docs.Add(d);
            if (Visible) app.active = d;
            return d;
        }
    }

    public class Selection
    {
        readonly Application app;
        int s, e;
        // the window's text box when there is one: Word's Selection is what it shows selected
        internal Func<int[]> get;
        internal Action<int, int> set;
        internal Selection(Application a) { app = a; }
        internal void Set(int a, int b) { if (set != null) set(a, b); else { s = a; e = b; } }
        int[] Now() { return get != null ? get() : new[] { s, e }; }
        public int Start { get { return Now()[0]; } }
        public int End { get { return Now()[1]; } }
        /// <summary>
        /// Always 1 (main text) here, whereas Word reports the story that the selection is in.
        /// </summary>
        public int StoryType { get { return 1; } }
        public Document Document { get { return app.ActiveDocument; } }
        public Range Range { get { var n = Now(); return app.ActiveDocument.Range(n[0], n[1]); } }
    }

    public class Document
    {
        internal readonly Application App;
        readonly Dictionary<int, StringBuilder> stories = new Dictionary<int, StringBuilder>
            { { 1, new StringBuilder() }, { 2, new StringBuilder() }, { 4, new StringBuilder() } };
        readonly List<WeakReference> live = new List<WeakReference>();
        internal readonly List<Tuple<Range, int>> highlights = new List<Tuple<Range, int>>();
        internal event Action Changed;
        internal Document(Application a)
        {
            App = a; Comments = new Comments(this); Footnotes = new Footnotes(this);
            ContentControls = new ContentControls(this); Hyperlinks = new Hyperlinks(); Variables = new Variables();
            StoryRanges = new StoryRanges(this);
        }
        public Application Application { get { return App; } }
        public string Name { get; internal set; }
        public string Path { get; internal set; } = "";
        public string FullName { get; internal set; }
        public bool TrackRevisions { get; set; }
        public Comments Comments { get; private set; }
        public Footnotes Footnotes { get; private set; }
        public ContentControls ContentControls { get; private set; }
        public Hyperlinks Hyperlinks { get; private set; }
        public Variables Variables { get; private set; }
        public StoryRanges StoryRanges { get; private set; }
        public Range Content { get { return Range(0, Text(1).Length); } }
        public Range Range(int Start = 0, int End = 0) { return new Range(this, 1, Start, End); }
        public Paragraphs Paragraphs { get { return Content.Paragraphs; } }
        public IEnumerable SelectContentControlsByTag(string Tag) { return ContentControls.Where(c => c.Tag == Tag).ToList(); }
        /// <summary>
        /// FileFormat is ignored and a bare .docx with paragraph text only is always written,
        /// unlike Word, which saves in the given format.
        /// </summary>
        public void SaveAs(string FileName, int FileFormat = 12)
        {
            File.WriteAllBytes(FileName, Docx.Write(Text(1).TrimEnd('\r').Split('\r')));
        }
        /// <summary>
        /// SaveChanges is ignored and nothing is ever saved, whereas Word saves or prompts as the
        /// value says.
        /// </summary>
        public void Close(int SaveChanges = 0)
        {
            App.docs.Remove(this);
            if (App.active == this) App.active = App.docs.LastOrDefault();
        }

        internal string Text(int story) { return stories[story].ToString(); }
        internal void Track(Range r) { live.Add(new WeakReference(r)); }
        IEnumerable<Range> Live(int story)
        {
            live.RemoveAll(w => !w.IsAlive);
            return live.Select(w => w.Target as Range).Where(r => r != null && r.story == story).ToList();
        }
        // Word's rule: text put in at a range's start moves the range on; put in inside it widens it.
        internal void Insert(int story, int at, string text)
        {
            int n = text.Length;
            stories[story].Insert(at, text);
            foreach (var r in Live(story))
            {
                bool widen = r.e > at || (r.e == at && r.s == at);
                if (r.s >= at) r.s += n;
                if (widen) r.e += n;
            }
            if (Changed != null) Changed();
        }
        // A note's text at the end of its story (footnotes, comments), each ended by "\r".
        internal Range Append(int story, string text)
        {
            int at = Text(story).Length;
            Insert(story, at, text + "\r");
            return new Range(this, story, at, at + text.Length);
        }
        internal void Delete(int story, int a, int b)
        {
            if (b <= a) return;
            stories[story].Remove(a, b - a);
            foreach (var r in Live(story))
            {
                r.s = r.s >= b ? r.s - (b - a) : Math.Min(r.s, a);
                r.e = r.e >= b ? r.e - (b - a) : Math.Min(r.e, a);
            }
            if (Changed != null) Changed();
        }
        // A story's paragraphs as [start, end) with their mark: "\r", or a section break "\f"
        // that no "\r" follows.
        internal List<int[]> Paras(int story)
        {
            var t = Text(story); var ps = new List<int[]>(); int i = 0;
            for (int j = 0; j < t.Length; j++)
                if (t[j] == '\r' || (t[j] == '\f' && (j + 1 == t.Length || t[j + 1] != '\r'))) { ps.Add(new[] { i, j + 1 }); i = j + 1; }
            if (i < t.Length) ps.Add(new[] { i, t.Length });
            return ps;
        }
    }

    public class StoryRanges
    {
        readonly Document d;
        internal StoryRanges(Document d) { this.d = d; }
        /// <summary>
        /// Only story types 1, 2 and 4 exist here; any other type throws KeyNotFoundException from
        /// the dictionary, where Word raises a COMException.
        /// </summary>
        public Range Item(int type) { return new Range(d, type, 0, d.Text(type).Length); }
    }

    public class Range
    {
        internal readonly Document d;
        internal readonly int story;
        internal int s, e;
        Find find;
        internal Range(Document d, int story, int s, int e) { this.d = d; this.story = story; this.s = s; this.e = Math.Max(s, e); d.Track(this); }
        public int Start { get { return s; } set { s = value; if (e < s) e = s; } }
        public int End { get { return e; } set { e = value; if (s > e) s = e; } }
        public int StoryType { get { return story; } }
        public string Text
        {
            get { return d.Text(story).Substring(s, e - s); }
            set { int a = s; d.Delete(story, s, e); d.Insert(story, a, value ?? ""); s = a; e = a + (value ?? "").Length; }
        }
        public Range Duplicate { get { return new Range(d, story, s, e); } }
        public void SetRange(int Start, int End) { s = Start; e = Math.Max(Start, End); }
        public Find Find { get { return find ?? (find = new Find(this)); } }
        public Paragraphs Paragraphs
        {
            get
            {
                return new Paragraphs(d.Paras(story).Where(p => p[0] < e && p[1] > s || s == e && p[0] <= s && s < p[1])
                    .Select(p => new Paragraph(new Range(d, story, p[0], p[1]))));
            }
        }
        public void InsertBefore(string Text) { int a = s, b = e; d.Insert(story, a, Text); s = a; e = b + Text.Length; }
        public void InsertAfter(string Text) { int a = s, b = e; d.Insert(story, b, Text); s = a; e = b + Text.Length; }
        public void Select() { d.App.Selection.Set(s, e); }
        public int HighlightColorIndex
        {
            // A range only partly covered reads as an earlier highlight that covers it whole, or
            // as 0, where Word gives wdUndefined for mixed highlighting.
            get { var h = d.highlights.LastOrDefault(t => t.Item1.s <= s && t.Item1.e >= e && t.Item1.story == story); return h == null ? 0 : h.Item2; }
            set { d.highlights.Add(Tuple.Create(Duplicate, value)); }
        }
        public Range FormattedText
        {
            get { return Duplicate; }
            // Only the text is copied, with one trailing "\r" dropped; Word copies the formatting
            // too.
            set { var t = value.Text; Text = t.EndsWith("\r") ? t.Substring(0, t.Length - 1) : t; }
        }
    }

    public class Paragraph
    {
        internal Paragraph(Range r) { Range = r; }
        public Range Range { get; private set; }
    }

    // What Word's collections share: Count, and enumeration over a copy, so items may be deleted meanwhile.
    public abstract class Items<T> : IEnumerable<T>
    {
        internal readonly List<T> items = new List<T>();
        public int Count { get { return items.Count; } }
        public IEnumerator<T> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Paragraphs : Items<Paragraph>
    {
        internal Paragraphs(IEnumerable<Paragraph> p) { items.AddRange(p); }
        public Paragraph this[int i] { get { return items[i - 1]; } }
    }

    public class Find
    {
        readonly Range r;
        internal Find(Range r) { this.r = r; }
        public string Text { get; set; } = "";
        public bool MatchWildcards { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool Forward { get; set; } = true;
        public int Wrap { get; set; }
        public void ClearFormatting() { }
        public bool Execute() { return Execute(Text, MatchCase, MatchWholeWord); }
        // Word's special codes: "^^" a caret, "^p" a paragraph mark, "^t" a tab.
        public bool Execute(object FindText, object MatchCase = null, object MatchWholeWord = null, object MatchWildcards = null,
            object MatchSoundsLike = null, object MatchAllWordForms = null, object Forward = null, object Wrap = null, object Format = null)
        {
            var pat = ((string)FindText).Replace("^^", "\u0001").Replace("^p", "\r").Replace("^t", "\t").Replace("\u0001", "^");
            var t = r.d.Text(r.story);
            var cmp = MatchCase is bool && (bool)MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            bool whole = MatchWholeWord is bool && (bool)MatchWholeWord;
            for (int i = r.s; pat.Length > 0 && i + pat.Length <= r.e; i++)
            {
                int m = t.IndexOf(pat, i, r.e - i, cmp);
                if (m < 0) break;
                int e = m + pat.Length;
                if (whole && ((m > 0 && char.IsLetterOrDigit(t[m - 1])) || (e < t.Length && char.IsLetterOrDigit(t[e])))) { i = m; continue; }
                r.SetRange(m, e);
                return true;
            }
            return false;
        }
    }

    public class Comment
    {
        readonly Comments owner;
        internal Comment(Comments o, Range scope, Range range, string author, string initial) { owner = o; Scope = scope; Range = range; Author = author; Initial = initial; }
        public Range Scope { get; private set; }
        public Range Range { get; private set; }
        public string Author { get; private set; }
        public string Initial { get; private set; }
        public void Delete() { owner.Remove(this); }
    }

    public class Comments : Items<Comment>
    {
        readonly Document d;
        internal Comments(Document d) { this.d = d; }
        public Comment this[int i] { get { return items[i - 1]; } }
        public Comment Add(Range Range, object Text = null)
        {
            var c = new Comment(this, Range.Duplicate, d.Append(4, (Text as string) ?? ""), d.App.UserName, d.App.UserInitials);
            int i = items.FindIndex(x => x.Scope.Start > Range.Start);
            items.Insert(i < 0 ? items.Count : i, c);
            return c;
        }
        internal void Remove(Comment c)
        {
            items.Remove(c);
            d.Delete(4, c.Range.Start, c.Range.End + 1);
        }
    }

    public class Footnote
    {
        internal Footnote(Range reference, Range range) { Reference = reference; Range = range; }
        public Range Reference { get; private set; }
        public Range Range { get; private set; }
    }

    public class Footnotes : Items<Footnote>
    {
        readonly Document d;
        internal Footnotes(Document d) { this.d = d; }
        /// <summary>
        /// Reference is ignored and no reference mark is put into the text; notes are appended in
        /// call order, whereas Word inserts a mark and keeps footnotes in document order.
        /// </summary>
        public Footnote Add(Range Range, object Reference = null, object Text = null)
        {
            var f = new Footnote(new Range(d, Range.story, Range.End, Range.End), d.Append(2, (Text as string) ?? ""));
            items.Add(f);
            return f;
        }
    }

    public class ContentControl
    {
        readonly ContentControls owner;
        bool deleted;
        string tag = "", title = "";
        int appearance, color;
        internal ContentControl(ContentControls o, Range r) { owner = o; range = r; }
        readonly Range range;
        T Live<T>(T v) { if (deleted) throw new COMException("The object has been deleted.", unchecked((int)0x800A16AD)); return v; }
        public Range Range { get { return Live(range); } }
        public string Tag { get { return Live(tag); } set { tag = Live(value); } }
        public string Title { get { return Live(title); } set { title = Live(value); } }
        public int Appearance { get { return Live(appearance); } set { appearance = Live(value); } }
        public int Color { get { return Live(color); } set { color = Live(value); } }
        public void Delete(bool DeleteContents = false)
        {
            Live(0);
            deleted = true;
            owner.items.Remove(this);
            if (DeleteContents) range.Text = "";
        }
    }

    public class ContentControls : Items<ContentControl>
    {
        readonly Document d;
        internal ContentControls(Document d) { this.d = d; }
        /// <summary>
        /// Type is ignored and every control is a plain range holder, whereas Word creates the
        /// given kind of control.
        /// </summary>
        public ContentControl Add(int Type = 0, object Range = null)
        {
            var c = new ContentControl(this, ((Range)Range ?? d.Range(0, 0)).Duplicate);
            items.Add(c);
            return c;
        }
    }

    public class Hyperlink
    {
        internal Hyperlink(Range r, string a) { Range = r; Address = a; }
        public Range Range { get; private set; }
        public string Address { get; private set; }
    }

    public class Hyperlinks : Items<Hyperlink>
    {
        public Hyperlink this[int i] { get { return items[i - 1]; } }
        public Hyperlink Add(Range Anchor, object Address = null)
        {
            var h = new Hyperlink(Anchor.Duplicate, (string)Address);
            items.Add(h);
            return h;
        }
    }

    public class Variable
    {
        public string Name { get; internal set; }
        public string Value { get; set; }
    }

    public class Variables : Items<Variable>
    {
        public Variable Add(string Name, object Value = null)
        {
            if (items.Any(v => v.Name == Name)) throw new COMException("This variable name already exists.", unchecked((int)0x800A1785));
            var v = new Variable { Name = Name, Value = (string)Value ?? "" };
            items.Add(v);
            return v;
        }
    }
}
