/*
 * Runs a minimal HTTP/1.1 server on the loopback address that answers one request per connection
 * and then closes it. Start binds the listener and hands it to a background accept thread, and
 * each accepted client is handled on a thread-pool worker that reads the request line and headers,
 * checks the Host header, and routes by path. The /sync route asks the sync service to begin and
 * returns a progress page whose script polls /status until the reported state is done or error.
 * Handlers run concurrently and share the service and the serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Zaltavio
{
    /// <summary>
    /// Local, loopback-only HTTP server on 127.0.0.1. Only processes on this
    /// machine can connect; no firewall exception is needed and the server is
    /// never reachable from the LAN or the internet.
    /// </summary>
    public class LocalServer
    {
        private readonly SyncService svc;
        private readonly int port;
        private TcpListener listener;
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        /// <summary>
        /// This runs on a thread-pool worker for each /show request, not on the thread that
        /// assigned it. Keep it non-null: invoking a null delegate throws inside Handle, the catch
        /// swallows the error and the client gets no response.
        /// </summary>
        public Action ShowWindow = () => { };

        public LocalServer(SyncService s, int port) { svc = s; this.port = port; }

        /// <summary>
        /// Returns false when the listener cannot bind, for example when the port is already taken,
        /// and then starts no thread. On success the accept loop is running before it returns true.
        /// </summary>
        public bool Start()
        {
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
            }
            catch { return false; }

            // A background thread does not keep the process alive, so the server ends with the
            // application without any stop call.
            var t = new Thread(Loop) { IsBackground = true, Name = "ZALTAVIO local" };
            t.Start();
            return true;
        }

        /// <summary>
        /// Accepts connections until AcceptTcpClient throws, such as when the listener is stopped,
        /// and then exits. It never reads from a client itself, so one slow client cannot hold up
        /// later connections.
        /// </summary>
        private void Loop()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); }
                catch { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
        }

        /// <summary>
        /// Reads a single request, ignores any body, writes one response and disposes the client.
        /// Exceptions, including read timeouts and early disconnects, are swallowed by the catch.
        /// </summary>
        private void Handle(TcpClient c)
        {
            using (c)
            {
                try
                {
                    // Limits how long a silent client can hold a pool thread: a read that waits
                    // over 5 seconds, or a write over 10, throws and ends the request.
                    c.ReceiveTimeout = 5000;
                    c.SendTimeout = 10000;
                    var st = c.GetStream();
                    var rd = new StreamReader(st, Encoding.ASCII);
                    string line = rd.ReadLine();
                    if (string.IsNullOrEmpty(line)) return;

                    string host = string.Empty;
                    string hdr;
                    // Reads headers up to the blank line that ends them, or to end of stream,
                    // where ReadLine returns null. If several Host headers arrive, the last one
                    // wins; if none arrives, host stays empty.
                    while (!string.IsNullOrEmpty(hdr = rd.ReadLine()))
                        if (hdr.StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                            host = hdr.Substring(5).Trim();

                    // Reject anything that isn't addressed to loopback (DNS-rebinding guard).
                    string h = host.Split(':')[0].ToLowerInvariant();
                    // The port is stripped first, so "localhost:8123" passes as "localhost". An
                    // empty host, a domain name, or a bracketed IPv6 literal such as "[::1]:8123"
                    // (which splits to "[") gets 403.
                    if (h != "127.0.0.1" && h != "localhost")
                    {
                        Write(st, 403, "text/plain", "Forbidden"); return;
                    }

                    var parts = line.Split(' ');
                    // A request line such as "GET /status?123 HTTP/1.1" splits into method, target
                    // and version. A line with no space falls back to "/", which matches no route
                    // and gets 404.
                    string path = parts.Length > 1 ? parts[1] : "/";
                    string query = string.Empty;
                    int qi = path.IndexOf('?');
                    // Splits at the first '?': "/sync?company=Foo+Bar" gives path "/sync" and
                    // query "company=Foo+Bar". Routes therefore match regardless of query,
                    // including the cache-busting number the page's script appends to /status.
                    if (qi >= 0) { query = path.Substring(qi + 1); path = path.Substring(0, qi); }

                    string company = Param(query, "company");

                    switch (path)
                    {
                        case "/sync":
                            // An absent or empty company parameter becomes null for the service.
                            // Start's outcome is not checked here; the page learns it only by
                            // polling /status.
                            svc.Start(string.IsNullOrEmpty(company) ? null : company);
                            Write(st, 200, "text/html; charset=utf-8", Page());
                            break;
                        case "/status":
                            // Builds the JSON the page's script reads. The seconds value is the
                            // time elapsed since StartedAt, truncated toward zero, so 90.6 seconds
                            // reports 90.
                            Write(st, 200, "application/json", Js.Serialize(new Dictionary<string, object>
                            {
                                { "state", svc.State }, { "step", svc.StepText }, { "message", svc.Message },
                                { "link", svc.Link }, { "company", svc.Company },
                                { "seconds", (int)(DateTime.Now - svc.StartedAt).TotalSeconds }
                            }));
                            break;
                        case "/show":
                            ShowWindow();
                            Write(st, 200, "text/plain", "OK");
                            break;
                        case "/ping":
                            Write(st, 200, "text/plain", "ZALTAVIO");
                            break;
                        default:
                            Write(st, 404, "text/plain", "Not found");
                            break;
                    }
                }
                catch { /* ignore broken client */ }
            }
        }

        /// <summary>
        /// Returns the URL-decoded value of the first pair whose key equals k exactly and
        /// case-sensitively, otherwise an empty string. For example, "company=Foo+Bar&amp;x=1" with
        /// key "company" gives "Foo Bar". Pairs without '=' or with an empty key are skipped.
        /// </summary>
        private static string Param(string q, string k)
        {
            foreach (var p in q.Split('&'))
            {
                int i = p.IndexOf('=');
                if (i > 0 && p.Substring(0, i) == k) return Uri.UnescapeDataString(p.Substring(i + 1).Replace('+', ' '));
            }
            return string.Empty;
        }

        /// <summary>
        /// Sends Connection: close to match the one-request-per-connection handling. Any status
        /// other than 200 gets the reason phrase "Error".
        /// </summary>
        private static void Write(Stream s, int code, string type, string body)
        {
            // Content-Length must count UTF-8 bytes, not characters: "✓" is one character but
            // three bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            string head = "HTTP/1.1 " + code + (code == 200 ? " OK" : " Error") +
                "\r\nContent-Type: " + type + "\r\nContent-Length: " + bytes.Length +
                "\r\nCache-Control: no-store\r\nX-Frame-Options: DENY\r\nConnection: close\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            s.Write(h, 0, h.Length);
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        /// <summary>
        /// Returns a fixed, self-contained page whose script polls /status every 700 ms. On done it
        /// sets the card's class so CSS swaps the running view for the result, fills the link box
        /// and Open report anchor, copies the link, and stops. On error it shows the message and
        /// stops. A failed fetch shows a waiting note and keeps polling.
        /// </summary>
        private static string Page()
        {
            return
            @"<!DOCTYPE html><html lang=""en""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""><title>ZALTAVIO Online</title><link rel=""icon"" href=""https://zaltavio.example/assets/zaltavio-app-icon.png"">
<style>
*{box-sizing:border-box}body{margin:0;min-height:100vh;display:grid;place-items:center;background:linear-gradient(135deg,#071A49,#0F3383 70%,#1446A8);font:16px/1.5 'Segoe UI',system-ui,sans-serif;color:#33415A}
.card{width:min(520px,92vw);background:#fff;border-radius:22px;padding:30px;box-shadow:0 30px 60px -30px rgba(0,0,0,.6)}
.brand{font:700 20px 'Segoe UI',sans-serif;color:#0B2463;display:flex;align-items:center}
h1{font-size:22px;color:#0F1B33;margin:18px 0 4px}.co{color:#64738C}
.bar{height:8px;background:#EAF2FD;border-radius:9px;overflow:hidden;margin:20px 0 8px}.bar i{display:block;height:100%;width:30%;background:linear-gradient(90deg,#4FA3FF,#1463D8);border-radius:9px;animation:mv 1.2s ease-in-out infinite}
@keyframes mv{0%{margin-left:-30%}100%{margin-left:100%}}
.step{color:#64738C;font-size:14.5px;min-height:22px}
.ok{display:none}.done .ok{display:block}.done .run{display:none}.err .run{display:none}
.link{display:flex;gap:8px;margin-top:16px}.link input{flex:1;min-width:0;border:1px solid #CFDAEA;border-radius:10px;padding:11px;font:inherit;color:#0F1B33;background:#F5F8FC}
button,a.b{border:0;border-radius:10px;padding:11px 16px;font:600 15px 'Segoe UI',sans-serif;cursor:pointer;text-decoration:none;display:inline-block}
.copy{background:#0B2463;color:#fff}.open{background:#F59A1B;color:#1d1300;margin-top:12px}
.tick{width:54px;height:54px;border-radius:50%;background:#E7F8EF;color:#0E9F6E;display:grid;place-items:center;font-size:30px}
.msg{margin-top:14px;padding:12px 14px;border-radius:10px;background:#FEF3F2;color:#B42318;display:none}.err .msg{display:block}
small{color:#64738C}
</style></head><body><div class=""card"" id=""c"">
<div class=""brand""><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 334 82"" height=""44"" role=""img"" aria-label=""ZALTAVIO""><defs><linearGradient id=""gS"" gradientUnits=""userSpaceOnUse"" x1=""80"" x2=""250"" y1=""0"" y2=""0""><stop offset=""0"" stop-color=""#1463D8""/><stop offset=""1"" stop-color=""#4FA3FF""/></linearGradient></defs><g transform=""translate(0,0) scale(1.0)""><path d=""M4 56 L32 42 L60 56 L32 70 Z"" fill=""#0B2463""/><path d=""M4 56 L32 70 L32 76 L4 62 Z"" fill=""#071a49""/><path d=""M60 56 L32 70 L32 76 L60 62 Z"" fill=""#071a49"" opacity="".85""/><path d=""M4 40 L32 26 L60 40 L32 54 Z"" fill=""#1463D8""/><path d=""M4 40 L32 54 L32 60 L4 46 Z"" fill=""#0d4fb3""/><path d=""M60 40 L32 54 L32 60 L60 46 Z"" fill=""#0d4fb3"" opacity="".85""/><path d=""M4 24 L32 10 L60 24 L32 38 Z"" fill=""#4FA3FF""/><path d=""M4 24 L32 38 L32 44 L4 30 Z"" fill=""#2f86ea""/><path d=""M60 24 L32 38 L32 44 L60 30 Z"" fill=""#2f86ea"" opacity="".85""/><path d=""M32 25 V12"" stroke=""#F59A1B"" stroke-width=""3"" stroke-linecap=""round"" fill=""none""/><path d=""M32 14 C33 6 39 1 49 0 C48 9 42 14 32 14 Z"" fill=""#F59A1B""/><path d=""M32 18 C31 11 26 7 17 6 C18 14 24 18 32 18 Z"" fill=""#FFB547""/></g><path d=""M109 28.25 H90.0 A5.75 5.75 0 0 0 90.0 44.0 H99.0 A5.75 5.75 0 0 1 99.0 59.75 H84.25"" fill=""none"" stroke=""url(#gS)"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/><path d=""M121.75 36 V59.75"" fill=""none"" stroke=""url(#gS)"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/><path d=""M121.75 31 C121.75 25 126.75 21 133.75 20 C132.75 27 127.75 31 121.75 31 Z"" fill=""#F59A1B""/><path d=""M138.75 28.25 Q138.75 44.0 150.5 46.0 Q162.25 44.0 162.25 28.25 M150.5 46.0 V59.75"" fill=""none"" stroke=""url(#gS)"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/><path d=""M179.25 59.75 L192.5 28.25 L205.75 59.75"" fill=""none"" stroke=""url(#gS)"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/><path d=""M185.5 51.2 H199.5"" fill=""none"" stroke=""url(#gS)"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/><path d=""M224.75 28.25 H247.25 M236.0 28.25 V59.75"" fill=""none"" stroke=""#0B2463"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/><path d=""M264.25 59.75 L277.5 28.25 L290.75 59.75"" fill=""none"" stroke=""#0B2463"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/><path d=""M277.5 41.6 L285.5 63 L269.5 63 Z"" fill=""#F59A1B""/><path d=""M307.75 28.25 V59.75 H324.25"" fill=""none"" stroke=""#0B2463"" stroke-width=""8.5"" stroke-linecap=""round"" stroke-linejoin=""round""/></svg><span style=""color:#F59A1B;font-weight:700;margin:14px 0 0 4px"">Online</span></div>
<div class=""run""><h1>Uploading your Tally data…</h1><div class=""co"" id=""co""></div><div class=""bar""><i></i></div><div class=""step"" id=""st"">Starting…</div><small>You can keep working in Tally. This page updates by itself.</small></div>
<div class=""ok""><div class=""tick"">✓</div><h1>Uploaded</h1><div class=""co"" id=""co2""></div>
<div class=""link""><input id=""ln"" readonly><button class=""copy"" id=""cp"">Copy link</button></div>
<a class=""b open"" id=""op"" target=""_blank"" rel=""noopener"">Open report</a><p><small>The link is already copied – paste it in WhatsApp, e-mail or anywhere. Next time the same link shows the new data.</small></p></div>
<div class=""msg"" id=""er""></div>
</div><script>
const $=i=>document.getElementById(i);
async function tick(){try{const r=await fetch('/status?'+Date.now());const s=await r.json();
$('co').textContent=s.company||'';$('co2').textContent=s.company||'';$('st').textContent=s.step||'';
if(s.state==='done'){document.getElementById('c').className='card done';$('ln').value=s.link;$('op').href=s.link;try{await navigator.clipboard.writeText(s.link)}catch(e){};return}
if(s.state==='error'){document.getElementById('c').className='card err';$('er').textContent=s.message;return}}catch(e){$('st').textContent='Waiting for the ZALTAVIO app…'}setTimeout(tick,700)}
$('cp').onclick=async()=>{const l=$('ln');l.select();try{await navigator.clipboard.writeText(l.value)}catch(e){document.execCommand('copy')}$('cp').textContent='Copied ✓';setTimeout(()=>$('cp').textContent='Copy link',1800)};
tick();
</script></body></html>";
        }
    }
}
