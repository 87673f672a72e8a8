// Part of the stand-ins in stubs/ (not the product): a minimal HTTP/1.1 server on 127.0.0.1,
// one request per connection, shared by the Tally and web service stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    internal class StubRequest
    {
        public string Method, Path, Query = "";
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Header(string k) { string v; return Headers.TryGetValue(k, out v) ? v : ""; }

        /// <summary>A parameter of the query string, or of a form-encoded body.</summary>
        public string Param(string k)
        {
            foreach (string src in new[] { Query, Header("Content-Type").StartsWith("application/x-www-form-urlencoded") ? Encoding.UTF8.GetString(Body) : "" })
                foreach (string p in src.Split('&'))
                {
                    int i = p.IndexOf('=');
                    if (i > 0 && Uri.UnescapeDataString(p.Substring(0, i)) == k) return Uri.UnescapeDataString(p.Substring(i + 1).Replace('+', ' '));
                }
            return "";
        }
    }

    internal class StubResponse
    {
        public int Status;
        public string Type;
        public byte[] Body;
        public StubResponse(int status, string type, string body) { Status = status; Type = type; Body = Encoding.UTF8.GetBytes(body); }
    }

    internal static class StubHttp
    {
        /// <summary>Answers every request on 127.0.0.1:port with handle, until the process ends.</summary>
        public static void Serve(int port, Func<StubRequest, StubResponse> handle)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            while (true)
            {
                TcpClient c = l.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(delegate { Handle(c, handle); });
            }
        }

        static void Handle(TcpClient c, Func<StubRequest, StubResponse> handle)
        {
            using (c)
            {
                try
                {
                    NetworkStream s = c.GetStream();
                    StubRequest r = new StubRequest();
                    string[] first = ReadLine(s).Split(' ');
                    r.Method = first[0];
                    string path = first.Length > 1 ? first[1] : "/";
                    int q = path.IndexOf('?');
                    r.Path = q >= 0 ? path.Substring(0, q) : path;
                    if (q >= 0) r.Query = path.Substring(q + 1);
                    string h;
                    while ((h = ReadLine(s)) != "") { int i = h.IndexOf(':'); if (i > 0) r.Headers[h.Substring(0, i).Trim()] = h.Substring(i + 1).Trim(); }
                    // The body is read only by Content-Length; a chunked request body, which an
                    // HTTP/1.1 server must accept, is read here as empty.
                    int len; int.TryParse(r.Header("Content-Length"), out len);
                    r.Body = new byte[len];
                    for (int off = 0, n; off < len; off += n) if ((n = s.Read(r.Body, off, len - off)) <= 0) break;
                    StubResponse resp;
                    try { resp = handle(r); }
                    catch (Exception ex) { resp = new StubResponse(500, "text/plain", ex.ToString()); }
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + resp.Status + " " + (resp.Status < 400 ? "OK" : "Error") + "\r\nContent-Type: " + resp.Type +
                        "\r\nContent-Length: " + resp.Body.Length + "\r\nConnection: close\r\n\r\n");
                    s.Write(head, 0, head.Length);
                    s.Write(resp.Body, 0, resp.Body.Length);
                }
                catch (IOException) { }
            }
        }

        static string ReadLine(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') if (b != '\r') sb.Append((char)b);
            return sb.ToString();
        }
    }
}
