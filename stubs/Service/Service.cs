// Stand-in for the checking and sign-in service (not the real one): the calls that the add-in's
// Api, Key and Run make, on 127.0.0.1. Sign-in codes are "mailed" by printing them; a check
// gives a note for each quotation (text between double quotes) in the .docx it was sent.
// Start: cynonix-service.exe <port>, then CYNONIX_EDITOR_URL=http://127.0.0.1:<port>/editor
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public class Service : IDisposable
{
    public const int FreeChecks = 3;
    // the codes "mailed", by address, while they wait to be typed
    public readonly Dictionary<string, string> Codes = new Dictionary<string, string>();
    readonly Dictionary<string, int> keys = new Dictionary<string, int>();
    readonly Dictionary<string, Job> jobs = new Dictionary<string, Job>();
    readonly HttpListener http = new HttpListener();
    readonly Random rnd = new Random();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();

    class Job { public string[] Paras; public DateTime Started = DateTime.UtcNow; public int Polls; public bool Cancelled; }

    public Service(int port)
    {
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose() { http.Close(); }

    void Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            try { c = http.GetContext(); } catch { return; }
            int status = 200;
            object reply;
            try { lock (jobs) reply = Answer(c.Request, ref status); }
            catch (Exception e) { status = 500; reply = Error(e.Message); }
            var b = Encoding.UTF8.GetBytes(json.Serialize(reply));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }

    static Dictionary<string, object> Error(string text) { return new Dictionary<string, object> { { "error", text } }; }

    object Answer(HttpListenerRequest q, ref int status)
    {
        var path = q.Url.AbsolutePath;
        byte[] body;
        using (var ms = new MemoryStream()) { q.InputStream.CopyTo(ms); body = ms.ToArray(); }
        if (path == "/api/editor/login" && q.HttpMethod == "POST")
            return Login((Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(body)), ref status);
        var key = q.Headers["X-Editor-Key"] ?? "";
        if (!keys.ContainsKey(key)) { status = 401; return Error("מפתח לא מוכר. היכנסו שוב."); }
        Match m;
        if (path == "/editor/api/check" && q.HttpMethod == "POST")
        {
            if (keys[key] >= FreeChecks) { status = 402; return Error("נגמרו הבדיקות בחינם. בחרו תכנית."); }
            keys[key]++;
            var id = Guid.NewGuid().ToString("N");
            jobs[id] = new Job { Paras = Docx.Read(body) };
            return new Dictionary<string, object> { { "job", id } };
        }
        if ((m = Regex.Match(path, "^/editor/api/job/(\\w+)(/cancel)?$")).Success && jobs.ContainsKey(m.Groups[1].Value))
        {
            var j = jobs[m.Groups[1].Value];
            if (m.Groups[2].Success) { j.Cancelled = true; return new Dictionary<string, object>(); }
            if (j.Cancelled) return new Dictionary<string, object> { { "state", "cancelled" } };
            if (j.Polls++ == 0)
                return new Dictionary<string, object> { { "state", "running" }, { "stage", "בודק ציטוטים" },
                    { "elapsed", (int)(DateTime.UtcNow - j.Started).TotalSeconds } };
            if (j.Paras.All(p => p.Trim() == "")) return new Dictionary<string, object> { { "state", "failed" }, { "error", "אין טקסט במסמך" } };
            return new Dictionary<string, object> { { "state", "done" } };
        }
        if ((m = Regex.Match(path, "^/editor/api/notes/(\\w+)$")).Success && jobs.ContainsKey(m.Groups[1].Value))
        {
            var notes = new List<object>();
            var paras = jobs[m.Groups[1].Value].Paras;
            for (int i = 0; i < paras.Length; i++)
                foreach (Match qm in Regex.Matches(paras[i], "[\"“”]([^\"“”]+)[\"“”]"))
                    notes.Add(new Dictionary<string, object> { { "para", i }, { "q", qm.Groups[1].Value },
                        { "text", "הציטוט «" + qm.Groups[1].Value + "» (פסקה " + (i + 1) + "): " + qm.Groups[1].Value.Split(' ').Length + " מילים, לא נמצא בספרייה כלשונו." } });
            return new Dictionary<string, object> { { "notes", notes } };
        }
        status = 404;
        return Error("not found");
    }

    object Login(Dictionary<string, object> b, ref int status)
    {
        var email = b.ContainsKey("email") ? (string)b["email"] : "";
        if (!b.ContainsKey("code"))
        {
            if (Codes.ContainsKey(email)) { status = 400; return Error("קוד כבר נשלח אל " + email + "."); }
            Codes[email] = rnd.Next(100000, 1000000).ToString();
            Console.WriteLine("mail to " + email + ": code " + Codes[email]);
            return new Dictionary<string, object> { { "sent", true } };
        }
        string code;
        if (!Codes.TryGetValue(email, out code) || code != (string)b["code"]) { status = 400; return Error("הקוד שגוי."); }
        Codes.Remove(email);
        var key = "ed-" + Guid.NewGuid().ToString("N");
        keys[key] = 0;
        return new Dictionary<string, object> { { "key", key } };
    }

    static void Main(string[] args)
    {
        using (new Service(int.Parse(args[0])))
        {
            Console.WriteLine("service on http://127.0.0.1:" + args[0] + "/editor");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
