using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Cynonix {
    // Ranges are handed to the script side as integer ids.  A range starts as a
    // story number plus a char span and only becomes a real Word Range on first use.
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public partial class WordHost {
        readonly dynamic app, doc;

        readonly List<Rg> ranges = new List<Rg>();
        readonly List<dynamic> ccs    = new List<dynamic>();
        readonly Dictionary<string, double[]> stats = new Dictionary<string, double[]>();
        readonly Stopwatch clock = Stopwatch.StartNew();

        readonly Dictionary<int, string> storyText = new Dictionary<int, string>();
        readonly Dictionary<int, List<int[]>> storyParas = new Dictionary<int, List<int[]>>();
        int pinned;

        public WordHost(object application, object document) { app = application; doc = document; }
        // Count and total time per named operation; the totals are reported through Stats.
        T Timed<T>(string name, Func<T> f) {
            var a = clock.Elapsed.TotalMilliseconds;
            try { return f(); }
            finally { double[] t; if (!stats.TryGetValue(name, out t)) stats[name] = t = new[] { 0.0, 0.0 };
                t[0]++; t[1] += clock.Elapsed.TotalMilliseconds - a; }
        }
        public string Stats() {
            var s = new StringBuilder();
            foreach (var kv in stats) s.Append(kv.Key).Append(' ').Append(kv.Value[0]).Append(' ').Append(Math.Round(kv.Value[1])).Append("ms; ");
            // Clearing makes each report cover only the work since the previous call.
            stats.Clear(); return s.ToString();
        }

        // Turns screen updating back on once Changing has switched it off.
        bool frozen;
        public void EndRun() {
            if (frozen) { frozen = false;
                try { app.ScreenUpdating = true; app.ScreenRefresh(); } catch { } }
        }

        // ---- COM boundary: integer IDs --------------------------------------
        int Put(object com)          { ranges.Add(new Rg { Com = com }); return ranges.Count - 1; }
        int Span(int story, int s, int e) { ranges.Add(new Rg { Story = story, S = s, E = e }); return ranges.Count - 1; }
        Rg Handle(int id) { var g = ranges[id];
            // A negative S marks a handle made by Put, or one whose Range an edit has moved; its
            // offsets and story are read from the Word range and then kept until the next edit.
            if (g.S < 0) { dynamic r = g.Com; g.S = (int)r.Start; g.E = (int)r.End; g.Story = (int)r.StoryType; }
            return g; }
        dynamic Range(int id) { var g = ranges[id];
            if (g.Com == null) {
                // Story 1 is the main text, which the document can address directly; other stories
                // need a duplicated story range so the shared one is not moved.
                if (g.Story == 1) g.Com = doc.Range(g.S, g.E); // body
                else { dynamic d = doc.StoryRanges.Item(g.Story).Duplicate;
                    d.SetRange(g.S, g.E);
                    g.Com = d; } } return g.Com; }
        string StoryText(int story) { string t; if (storyText.TryGetValue(story, out t)) return t;
            t = null; try { dynamic sr = doc.StoryRanges.Item(story);
                // The text is cached only when the story starts at 0 and its length equals End, so
                // string indexes match range offsets; otherwise null is cached and no new lookup
                // is made until the cache is cleared.
                var s = (string)sr.Text ?? ""; if ((int)sr.Start == 0 && s.Length == (int)sr.End) t = s; } catch { }
            return storyText[story] = t; }

        // Before a modification: turn every pending span into a real Range so it
        // tracks the edit, switch screen updating off and drop the cached story data.
        void Changing() {
            // Starts at pinned, so spans already converted by an earlier Changing are not
            // revisited; paragraph spans are converted too, as their offsets would go stale.
            for (int i = pinned; i < ranges.Count; i++) { var g = ranges[i];
                if (g.Com == null) { try { Range(i); } catch { } } }
            // Offsets kept from a real Range go stale with the edit: read them again afterwards.
            foreach (Rg g in ranges) if (g.Com != null) g.S = -1;
            // Everything created so far is now a real Range, so the next call only scans ranges
            // added after this point.
            pinned = ranges.Count;
            if (!frozen) {
                try { app.ScreenUpdating = false; frozen = true; } catch { } }
            storyText.Clear(); storyParas.Clear();
        }

        int Cc(object c) { ccs.Add(c); return ccs.Count - 1; }

        static string Json(IEnumerable<int> ids) { return "[" + string.Join(",", ids) + "]"; }
        static string Str(string s) {
            var b = new StringBuilder("\"");
            foreach (var ch in s ?? "") {
                if (ch == '"' || ch == '\\') b.Append('\\').Append(ch);
                else if (ch < ' ') b.Append("\\u").Append(((int)ch).ToString("x4"));
                else b.Append(ch);
            }
            return b.Append('"').ToString();
        }

        public void Reset() {
            ranges.Clear(); pinned = 0;
            storyText.Clear(); storyParas.Clear();
            // Content-control ids are kept across resets so earlier handles still resolve, until
            // there are more than 5000.
            if (ccs.Count > 5000) ccs.Clear();
        }
        public int Body() { return Put(doc.Content); }
    }
}
