/*
 * Wraps the website's JSON HTTP API. Every call goes through Send, which attaches the stored
 * session token, writes an optional body and returns the parsed reply only when it carries "ok":
 * true; otherwise it throws ApiException. Str and Companies turn loosely typed JSON dictionaries
 * into strings and OnlineCompany records. Upload gzips the exported viewer file, passes its
 * metadata in the query string and retries transient failures.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Zaltavio
{
    /// <summary>
    /// Code comes from the reply's "error" field, or is "network" or "server" for transport and
    /// parse failures. Status is 0 when no HTTP response arrived. Info holds the whole reply when
    /// one was parsed. Upload's retry decision and SyncService's 401 handling read these fields.
    /// </summary>
    public class ApiException : Exception
    {
        public string Code; public int Status; public Dictionary<string, object> Info;
        public ApiException(string code, string msg, int status, Dictionary<string, object> data) : base(msg) { Code = code; Status = status; Info = data; }
    }

    /// <summary>
    /// Text fields come from Str, so they are "" when the server leaves them out; Size and Vouchers
    /// stay 0 when the value is missing or not numeric.
    /// </summary>
    public class OnlineCompany { public string Key, Name, Protect, Url, Synced; public long Size; public int Vouchers; }

    public class Api
    {
        public static string Version = "1.0";
        /// <summary>
        /// MaxJsonLength is raised so large replies deserialize instead of hitting the serializer's
        /// default size limit.
        /// </summary>
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly AppConfig cfg;

        /// <summary>
        /// Both settings are process-wide and affect every request. TLS 1.2 is OR-ed into the
        /// allowed protocols, and failures are ignored. Turning off Expect100Continue makes POSTs
        /// send their body at once instead of waiting for a 100 response.
        /// </summary>
        public Api(AppConfig c) { cfg = c; try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { } ServicePointManager.Expect100Continue = false; }

        /// <summary>
        /// timeoutMs covers both the connection and each read or write. A non-2xx status is not a
        /// failure by itself: error responses are read just like success, and only the "ok" flag
        /// decides the outcome.
        /// </summary>
        Dictionary<string, object> Send(string method, string path, byte[] body, string contentType, Dictionary<string, string> headers, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(cfg.ApiBase.TrimEnd('/') + path);
            req.Method = method;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "ZALTAVIO-Desktop/" + Version + " (Windows)";
            req.Accept = "application/json";
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            var tok = cfg.Token;
            if (!string.IsNullOrEmpty(tok)) { req.Headers["X-Zaltavio-Token"] = tok; req.Headers["Authorization"] = "Bearer " + tok; }
            if (headers != null) foreach (var kv in headers) req.Headers[kv.Key] = kv.Value;
            if (body != null)
            {
                req.ContentType = contentType;
                req.ContentLength = body.Length;
                // With buffering off, the body streams straight out; the bytes written must add up
                // to ContentLength.
                req.AllowWriteStreamBuffering = false;
                using (var s = req.GetRequestStream())
                {
                    // chunked writes of 64 KB
                    int off = 0;
                    while (off < body.Length) { int n = Math.Min(65536, body.Length - off); s.Write(body, off, n); off += n; }
                }
            }
            string text; int code;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                { code = (int)resp.StatusCode; text = Read(resp); }
            }
            catch (WebException wex)
            {
                var resp = wex.Response as HttpWebResponse;
                // No HTTP response at all (DNS failure, refused connection, timeout) becomes code
                // "network" with Status 0, which Upload retries.
                if (resp == null) throw new ApiException("network", "Cannot reach zaltavio.example. Please check the internet connection.", 0, null);
                code = (int)resp.StatusCode; text = Read(resp);
            }
            Dictionary<string, object> j = null;
            // A body that is not a JSON object, such as an HTML error page, leaves j null and
            // becomes a "server" error carrying the HTTP status.
            try { j = Js.Deserialize<Dictionary<string, object>>(text); } catch { }
            if (j == null) throw new ApiException("server", "The website sent an unexpected answer (status " + code + "). Please try again.", code, null);
            // Success needs "ok" to be a real boolean true, so a missing key or the string "true"
            // fails. The message falls back to a generic text when "message" is empty.
            if (!j.ContainsKey("ok") || !(j["ok"] is bool) || !(bool)j["ok"])
            {
                var msg = Str(j, "message");
                throw new ApiException(Str(j, "error"), msg != "" ? msg : "Request failed.", code, j);
            }
            return j;
        }

        static string Read(HttpWebResponse r)
        {
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd();
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            // Returns "" for a null dictionary, a missing key or a null value. Numbers are
            // converted with the invariant culture, so 1.5 never becomes "1,5".
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        static string Form(Dictionary<string, string> f)
        {
            var sb = new StringBuilder();
            // Both parts of each pair are percent-encoded, and null values become empty. For
            // example, {a: "x y", b: null} gives "a=x%20y&b=".
            foreach (var kv in f) { if (sb.Length > 0) sb.Append('&'); sb.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? "")); }
            return sb.ToString();
        }

        public static List<OnlineCompany> Companies(Dictionary<string, object> j)
        {
            var list = new List<OnlineCompany>();
            object arr;
            // A missing or non-array "companies" gives an empty list, and entries that are not
            // objects are skipped.
            if (!j.TryGetValue("companies", out arr) || !(arr is System.Collections.ArrayList)) return list;
            foreach (var o in (System.Collections.ArrayList)arr)
            {
                var d = o as Dictionary<string, object>; if (d == null) continue;
                long sz; long.TryParse(Str(d, "size"), out sz);
                int vc; int.TryParse(Str(d, "vouchers"), out vc);
                list.Add(new OnlineCompany { Key = Str(d, "key"), Name = Str(d, "name"), Protect = Str(d, "protect"), Url = Str(d, "url"), Synced = Str(d, "synced"), Size = sz, Vouchers = vc });
            }
            return list;
        }

        public Dictionary<string, object> Login(string email, string password)
        {
            var body = Encoding.UTF8.GetBytes(Form(new Dictionary<string, string>
            {
                { "email", email }, { "password", password },
                { "device", Environment.MachineName + " (" + Environment.UserName + ")" }
            }));
            // Clearing the stored token first means Send attaches no credentials, and a failed
            // login leaves the app logged out. The caller must store the token from the reply.
            cfg.TokenEnc = "";
            return Send("POST", "/api/login.php", body, "application/x-www-form-urlencoded", null, 30000);
        }

        public Dictionary<string, object> Me() { return Send("GET", "/api/me.php", null, null, null, 30000); }
        /// <summary>
        /// Errors are swallowed, so logging out never throws.
        /// </summary>
        public void Logout() { try { Send("POST", "/api/logout.php", new byte[0], "application/x-www-form-urlencoded", null, 15000); } catch { } }

        public Dictionary<string, object> Delete(string key)
        {
            return Send("POST", "/api/delete.php", Encoding.UTF8.GetBytes("key=" + Uri.EscapeDataString(key)), "application/x-www-form-urlencoded", null, 30000);
        }

        public OnlineCompany Upload(SyncResult r, string protect, string linkKey)
        {
            var raw = File.ReadAllBytes(r.ViewerPath);
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the GZipStream is disposed. Disposing is what
                // writes the final compressed block, so ms is read only afterwards.
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(raw, 0, raw.Length);
                bytes = ms.ToArray();
            }
            // Metadata travels in the query string because the body is the raw gzip bytes. The
            // link key is sent only for "link" protection; otherwise lk is empty.
            var q = "?key=" + Uri.EscapeDataString(r.Key) +
                    "&name=" + Uri.EscapeDataString(r.Company) +
                    "&protect=" + protect +
                    "&lk=" + Uri.EscapeDataString(protect == "link" ? linkKey : "") +
                    "&vouchers=" + r.Vouchers +
                    "&synced=" + Uri.EscapeDataString(r.SyncedAt);
            Exception last = null;
            // Retries only "network" and "server" errors, sleeping 2 s, 4 s and then 6 s after the
            // first, second and third failures. After the third sleep, the last error is rethrown.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    // The five-minute timeout allows for large uploads, and the X-Body-Gzip header
                    // marks the body as compressed.
                    var j = Send("POST", "/api/upload.php" + q, bytes, "application/octet-stream", new Dictionary<string, string> { { "X-Body-Gzip", "1" } }, 300000);
                    var c = j["company"] as Dictionary<string, object>;
                    // Only the key, name, protection, URL and sync time are read back; Size and
                    // Vouchers stay 0.
                    return new OnlineCompany { Key = Str(c, "key"), Name = Str(c, "name"), Protect = Str(c, "protect"), Url = Str(c, "url"), Synced = Str(c, "synced") };
                }
                catch (ApiException ex)
                {
                    last = ex;
                    if (ex.Code != "network" && ex.Code != "server") throw;   // auth / plan / recheck errors: do not retry
                    System.Threading.Thread.Sleep(2000 * attempt);
                }
            }
            throw last;
        }
    }
}
