/*
 * Wraps HTTP calls to the editor service. Req builds a request to the site address plus /api/ and
 * adds the key header and the timeouts. Read decodes the UTF-8 JSON reply into a dictionary
 * through Json, and Get, Post and TryPost combine the two. The address comes from an environment
 * variable, then a per-user registry value, then a built-in default. Message turns a WebException
 * into text for the user, preferring the service's own error field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Cynonix
{
    static class Api
    {
        // HKCU\Software\CynonixEditor\Site can override the address of the service.
        static string Site { get {
            // Site is looked up again on every access, so a changed variable or registry value
            // affects the next request.
            string s = Environment.GetEnvironmentVariable("CYNONIX_EDITOR_URL");
            if (string.IsNullOrEmpty(s)) s = Registry.GetValue(@"HKEY_CURRENT_USER\Software\CynonixEditor", "Site", null) as string;
            // Trailing slashes are trimmed so that appending /api/ never produces a double slash.
            return (string.IsNullOrEmpty(s) ? "https://checker.example/editor" : s).TrimEnd('/');
        } }

        static HttpWebRequest Req(string rel, string key, string method)
        {
            var r = (HttpWebRequest)WebRequest.Create(Site + "/api/" + rel);
            r.Method = method;
            r.Headers["X-Editor-Key"] = key;
            // Both timeouts are 300000 ms, which is five minutes.
            r.Timeout = 300000;
            r.ReadWriteTimeout = 300000;
            return r;
        }

        static Dictionary<string, object> Read(HttpWebRequest r)
        {
            using (var resp = r.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return Json(sr.ReadToEnd());
        }

        public static Dictionary<string, object> Json(string t)
        {
            // Setting int.MaxValue lifts the serializer's default length limit, so large replies
            // still decode.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // If the top-level JSON value is not an object, such as an array, the cast throws
            // InvalidCastException. A JSON null yields null.
            return (Dictionary<string, object>)ser.DeserializeObject(t);
        }

        public static Dictionary<string, object> Get(string rel, string key) { return Read(Req(rel, key, "GET")); }

        public static Dictionary<string, object> Post(string rel, byte[] body, string key)
        {
            var r = Req(rel, key, "POST");
            r.ContentType = "application/octet-stream";
            r.ContentLength = body.Length;
            using (var s = r.GetRequestStream()) s.Write(body, 0, body.Length);
            return Read(r);
        }

        public static void TryPost(string rel, string key)
        {
            // The body has zero length and the response is closed at once. Any failure is
            // swallowed, so the caller never sees an exception.
            try { var r = Req(rel, key, "POST"); r.ContentLength = 0; r.GetResponse().Close(); } catch { }
        }

        // The service returns {"error": "..."} with an HTTP error code; show that text.
        public static string Message(WebException e, out int status)
        {
            status = 0;
            var r = e.Response as HttpWebResponse;
            // Status stays 0 when no HTTP response arrived, for example on a connection failure.
            // The Hebrew text returned here includes the exception message.
            if (r == null) return "אין חיבור לשרת (" + e.Message + ")";
            status = (int)r.StatusCode;
            try
            {
                using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                {
                    var j = Json(sr.ReadToEnd());
                    if (j != null && j.ContainsKey("error") && j["error"] is string) return (string)j["error"];
                }
            }
            catch { }
            // The exception's own message is the fallback when the body is unreadable, is not
            // JSON, or has no string error field.
            return e.Message;
        }
    }
}
