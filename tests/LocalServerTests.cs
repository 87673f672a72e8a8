/*
 * Exercises LocalServer over raw HTTP/1.1 on a free local port, setting the Host header in each
 * request so that the host check can be tested. One test starts a sync through /sync, then polls
 * /status until the JSON state leaves "running". The other test checks /ping, /show, an unknown
 * path and a foreign host.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using Zaltavio;

public class LocalServerTests
{
    /// <summary>A GET with a Host header of the test's choice; returns the status line and the body.</summary>
    static string[] Get(int port, string path, string host)
    {
        // The body is read to the end of the stream, so this relies on the server closing the
        // connection after it answers.
        using (TcpClient c = new TcpClient("127.0.0.1", port))
        {
            NetworkStream s = c.GetStream();
            byte[] req = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\n\r\n");
            s.Write(req, 0, req.Length);
            string all = new StreamReader(s, Encoding.UTF8).ReadToEnd();
            // The status line ends at the first CRLF, and the body starts after the first blank
            // line.
            return new[] { all.Substring(0, all.IndexOf("\r\n")), all.Substring(all.IndexOf("\r\n\r\n") + 4) };
        }
    }

    [Fact]
    public void SyncFromTheTallyMenuUploadsTheNamedCompany()
    {
        SyncService s = Stands.Service(Stands.Tally(Stands.Sample()), 2);
        int port = Stands.FreePort();
        Assert.True(new LocalServer(s, port).Start());
        // The + in the query encodes the space in the company name.
        string[] page = Get(port, "/sync?company=Demo+Retail", "127.0.0.1:" + port);
        Assert.Equal("HTTP/1.1 200 OK", page[0]);
        Assert.Contains("/status?", page[1]);
        dynamic st = null;
        // Polls every 100 ms for up to 60 seconds, stopping as soon as the state is anything but
        // running.
        for (int i = 0; i < 600; i++)
        {
            st = new JavaScriptSerializer().DeserializeObject(Get(port, "/status", "localhost")[1]);
            if (st["state"] != "running") break;
            Thread.Sleep(100);
        }
        Assert.Equal("done", st["state"]);
        Assert.Equal("Demo Retail", st["company"]);
        Assert.Contains("/v/", (string)st["link"]);
    }

    [Fact]
    public void ServerAnswersPingShowAndUnknownPathsAndRefusesOtherHosts()
    {
        int port = Stands.FreePort();
        LocalServer server = new LocalServer(new SyncService(new AppConfig()), port);
        bool shown = false;
        server.ShowWindow = () => shown = true;
        Assert.True(server.Start());
        Assert.Equal("ZALTAVIO", Get(port, "/ping", "localhost:" + port)[1]);
        // A Host without a port is accepted as well, and /show calls the ShowWindow hook.
        Assert.Equal("OK", Get(port, "/show", "127.0.0.1")[1]);
        Assert.True(shown);
        Assert.StartsWith("HTTP/1.1 404", Get(port, "/nothing", "127.0.0.1")[0]);
        // A foreign host name is refused with 403 even when it carries the right port.
        Assert.StartsWith("HTTP/1.1 403", Get(port, "/ping", "evil.example:" + port)[0]);
    }
}
