/*
 * Takes one check from upload to result on a worker thread. Go posts the document bytes, polls the
 * job every two seconds, and passes stage and elapsed time to the progress form on Word's thread.
 * When the job is done, it fetches the job's notes. Failures set Error and Status, and Done is
 * called through OnWord in every case, with null results on failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Cynonix
{
    /// <summary>Checking runs off the UI thread; results come back via WordAddin.OnWord.</summary>
    class Run
    {
        public byte[] Bytes;
        public string Name, Key, Error;
        public int Status;
        public bool Cancelled;
        public Progress Form;

        public void Go(WordAddin addin, object doc)
        {
            Dictionary<string, object> res = null;
            try
            {
                var start = Api.Post("check?footnotes=1&name=" + Uri.EscapeDataString(Name) + "&doc=" + Uri.EscapeDataString(Name), Bytes, Key);
                string job = (string)start["job"];
                int fails = 0;
                // Cancelled is checked before each poll. Once it is set, the loop ends and a
                // cancel request is posted.
                while (!Cancelled)
                {
                    Thread.Sleep(2000);
                    Dictionary<string, object> j;
                    try { j = Api.Get("job/" + job, Key); fails = 0; }
                    catch (WebException w) { if (w.Response == null && ++fails <= 10) continue; throw; }
                    string state = j.ContainsKey("state") ? (string)j["state"] : "";
                    if (state == "done") { res = Api.Get("notes/" + job, Key); break; }
                    // Any state other than running or done ends the run with the job's error text,
                    // or with a default Hebrew message.
                    if (state != "running") throw new Exception(j.ContainsKey("error") && j["error"] != null ? (string)j["error"] : "הבדיקה נכשלה");
                    string stage = j.ContainsKey("stage") ? (string)j["stage"] : "";
                    object elapsed = j.ContainsKey("elapsed") ? j["elapsed"] : null;
                    // Elapsed is passed as -1 unless the service sent an integer.
                    addin.OnWord(delegate { Form.Stage(stage, elapsed is int ? (int)elapsed : -1); });
                }
                if (Cancelled) Api.TryPost("job/" + job + "/cancel", Key);
            }
            catch (WebException w) { Error = Api.Message(w, out Status); }
            catch (Exception ex) { Error = ex.Message; }
            addin.OnWord(delegate { addin.Done(this, doc, res); });
        }
    }
}
