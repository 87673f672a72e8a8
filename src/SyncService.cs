/*
 * Runs one share at a time. Start marks the state "running" under a lock and starts a background
 * thread. That thread's Run method exports the chosen company through TallyEngine, uploads the
 * result with Api.Upload and refreshes the online list. Progress and results live in public fields
 * that callers read, and Changed and Finished fire on whichever thread made the change. An API
 * failure with status 401 wipes the stored token, so the app becomes logged out.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;

namespace Zaltavio
{
    /// <summary>Holds the current sync state and runs Tally export → share → upload on a background thread.</summary>
    public class SyncService
    {
        public readonly AppConfig Cfg;
        public readonly Api Api;

        public string State = "idle";          // idle | running | done | error
        public string StepText = "";
        public string Message = "";
        public string Link = "";
        public string Company = "";
        public List<OnlineCompany> Online = new List<OnlineCompany>();
        /// <summary>
        /// Replaced by the server's "max" only when that value parses as an integer.
        /// </summary>
        public int Max = 5;
        public string PlanLabel = "", PlanState = "", PlanUrl = "";
        /// <summary>
        /// Both events start with an empty delegate, so raising them needs no null check.
        /// </summary>
        public event Action Changed = delegate { };
        public event Action<string, string> Finished = delegate { };   // (company, link)
        readonly object gate = new object();
        public readonly List<string> LogLines = new List<string>();

        public SyncService(AppConfig cfg) { Cfg = cfg; Api = new Api(cfg); }

        public void ReadPlan(Dictionary<string, object> j)
        {
            // When a "plan" object is present, all three plan fields are overwritten, and keys
            // missing from it become "".
            int m; if (int.TryParse(Api.Str(j, "max"), out m)) Max = m;
            object po;
            var p = j != null && j.TryGetValue("plan", out po) ? po as Dictionary<string, object> : null;
            if (p != null) { PlanLabel = Api.Str(p, "label"); PlanState = Api.Str(p, "state"); PlanUrl = Api.Str(p, "url"); }
        }
        public bool Busy { get { return State == "running"; } }

        // The reusable browser template, rewritten from the embedded copy when it differs
        public static string TemplatePath()
        {
            // Called on each sync. The file is rewritten only when it is missing or differs in
            // length or content.
            var dir = AppConfig.LocalDir;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "viewer-template.html");
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("viewer-template.html"))
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                var bytes = ms.ToArray();
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length || !Same(File.ReadAllBytes(path), bytes))
                    File.WriteAllBytes(path, bytes);
            }
            return path;
        }
        internal static bool Same(byte[] a, byte[] b)
        {
            // Compares lengths first, then bytes, stopping at the first difference.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        void Log(string s)
        {
            // The lock guards the shared list, which TestMode also reads under the same lock.
            // After 300 lines the oldest is dropped. Errors writing the log file are ignored.
            lock (LogLines) { LogLines.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + s); if (LogLines.Count > 300) LogLines.RemoveAt(0); }
            try { File.AppendAllText(Path.Combine(AppConfig.LocalDir, "app.log"), DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + "  " + s + "\r\n"); } catch { }
        }

        /// <summary>
        /// A null step or msg keeps the previous text, and Changed fires every time.
        /// </summary>
        void Set(string state, string step, string msg)
        {
            State = state;
            if (step != null) StepText = step;
            if (msg != null) Message = msg;
            Changed();
        }

        /// <summary>List this account's copies online (also proves the login token is still valid).</summary>
        public void RefreshOnline()
        {
            // Any ApiException still notifies listeners. A 401 also clears and saves the token, so
            // LoggedIn turns false. Other exceptions leave the old list unchanged.
            try { var j = Api.Me(); Online = Api.Companies(j); ReadPlan(j); Changed(); }
            catch (ApiException ex) { if (ex.Status == 401) { Cfg.TokenEnc = ""; Cfg.Save(); } Changed(); }
            catch { }
        }

        public DateTime StartedAt;

        /// <summary>Start one share. Returns false when one is already running.</summary>
        public bool Start(string companyName)
        {
            // Checking and setting under gate means two quick calls cannot both start. Only Set in
            // Run moves State back out of "running".
            lock (gate) { if (Busy) return false; State = "running"; }
            StartedAt = DateTime.Now;
            Link = ""; Company = companyName ?? ""; Message = ""; StepText = "Connecting to Tally...";
            Changed();
            // A background thread lets the process exit even while a sync is running.
            var th = new Thread(delegate() { Run(companyName); }) { IsBackground = true, Name = "ZALTAVIO sync" };
            th.Start();
            return true;
        }

        void Run(string companyName)
        {
            try
            {
                // Checked on the worker so a missing login ends as a normal error state. Its
                // status 401 also clears the token in the catch.
                if (!Cfg.LoggedIn) throw new ApiException("auth", "Please log in to the ZALTAVIO app first.", 401, null);
                var tally = new TallyEngine(Cfg.TallyHost, Cfg.TallyPort, Path.Combine(AppConfig.LocalDir, "data"), TemplatePath());
                tally.Log = Log;
                tally.Step = delegate(string s) { StepText = s; Changed(); };   // what the owner sees while exporting
                var cmp = tally.CurrentCompany(companyName);
                Company = cmp.Name; Changed();

                var pref = Cfg.Pref(cmp.Key);
                pref.Name = cmp.Name;
                // reuse the key already in the cloud's share link so it never changes
                var existed = Online.Find(delegate(OnlineCompany o) { return o.Key == cmp.Key; });
                // If the stored URL ends in "#k=abc", LinkKey becomes "abc", so the shared link
                // stays the same across uploads.
                if (existed != null && existed.Url.Contains("#k=") && pref.Protect == "link")
                    pref.LinkKey = existed.Url.Substring(existed.Url.IndexOf("#k=") + 3);
                // With password protection the decrypted password is the key given to the export;
                // otherwise the link key is.
                var key = pref.Protect == "password" ? AppConfig.Unprotect(pref.PasswordEnc) : pref.LinkKey;
                // A password that is unset or cannot be decrypted stops the run before exporting.
                // The status is 0, so the token is kept.
                if (pref.Protect == "password" && string.IsNullOrEmpty(key))
                    throw new ApiException("password", "Set a password for " + cmp.Name + " in the ZALTAVIO app (or switch it to 'Link only').", 0, null);
                // Saved before exporting, so the link key and name are kept even if the export or
                // upload fails.
                Cfg.Save();

                var res = tally.Sync(cmp, key, false);
                StepText = "Uploading to zaltavio.example...";
                Changed();
                // LinkKey is always passed, but Api.Upload sends it only for "link" protection.
                var up = Api.Upload(res, pref.Protect, pref.LinkKey);
                Link = up.Url;
                Log("Uploaded " + cmp.Name + " (" + res.Vouchers + " vouchers). Link: " + LinkForLog(up.Url));
                // Refreshes the list and plan before reporting done; RefreshOnline absorbs its own
                // errors.
                RefreshOnline();
                Set("done", "Done", "Uploaded ✓  The link is copied – paste it in WhatsApp, e-mail or anywhere.");
                Finished(cmp.Name, Link);
            }
            catch (ApiException ex)
            {
                if (ex.Status == 401) { Cfg.TokenEnc = ""; Cfg.Save(); }
                if (ex.Info != null) ReadPlan(ex.Info);   // the plan limit carries the full plan status
                Log("Upload failed: " + ex.Message);
                Set("error", "Could not upload", ex.Message);
            }
            catch (TallyException ex)
            {
                Log(ex.Message);
                Set("error", "Tally", ex.Message);
            }
            catch (Exception ex)
            {
                Log("Error: " + ex);
                Set("error", "Something went wrong", ex.Message);
            }
        }

        /// <summary>
        /// Hides everything after "#k=" so the key never reaches the log; a URL without it is
        /// logged as it is.
        /// </summary>
        static string LinkForLog(string url) { int i = url.IndexOf("#k="); return i > 0 ? url.Substring(0, i) + "#k=…" : url; }

        public void Remove(string key)
        {
            // Errors reach the caller. On success, the list in the reply replaces Online.
            var j = Api.Delete(key);
            Online = Api.Companies(j);
            Changed();
        }
    }
}
