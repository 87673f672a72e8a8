using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;
using Zaltavio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestFramework("Sandbox", "ZaltavioTests")]

/// <summary>xunit's own framework, started after the settings folders point at the tests' own, so every test uses them whatever runs first.</summary>
public class Sandbox : Xunit.Sdk.XunitTestFramework
{
    public Sandbox(Xunit.Abstractions.IMessageSink sink) : base(sink)
    {
        // AppConfig.Dir and LocalDir follow these under Mono, so the tests never touch the user's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Stands.Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Stands.Root, "data"));
    }
}

/// <summary>The stand-ins on free ports, a settings folder of the tests' own, and reading a viewer back.</summary>
public static class Stands
{
    public const string Email = "demo@zaltavio.test", Password = "demo1234";
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "zaltavio-tests-" + Guid.NewGuid().ToString("N"));
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    public static string NewDir() { string d = Path.Combine(Root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

    /// <summary>A copy of the Tally stand-in's sample data that a test may edit.</summary>
    public static string Sample() { string p = Path.Combine(NewDir(), "company.xml"); File.Copy(Path.Combine(Bin, "company.xml"), p); return p; }

    public static int Tally(string data) { int port = FreePort(); Serve(() => Stubs.TallyStub.Main(new[] { port.ToString(), data }), port); return port; }

    public static string Web(int max)
    {
        int port = FreePort();
        Serve(() => Stubs.WebStub.Main(new[] { port.ToString(), max.ToString(), Path.Combine(Bin, "users.txt") }), port);
        return "http://127.0.0.1:" + port;
    }

    /// <summary>A service logged in to a new web stand-in, reading Tally from the given port.</summary>
    public static SyncService Service(int tallyPort, int max)
    {
        SyncService s = new SyncService(new AppConfig { ApiBase = Web(max), TallyPort = tallyPort });
        s.Cfg.Token = Api.Str(s.Api.Login(Email, Password), "token");
        return s;
    }

    /// <summary>Runs one upload to its end.</summary>
    public static void Upload(SyncService s, string company)
    {
        Assert.True(s.Start(company));
        for (int i = 0; i < 600 && s.Busy; i++) Thread.Sleep(100);
        Assert.False(s.Busy);
    }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void Serve(ThreadStart main, int port)
    {
        new Thread(main) { IsBackground = true }.Start();
        for (int i = 0; i < 100; i++)
        {
            try { using (new TcpClient("127.0.0.1", port)) return; } catch (SocketException) { Thread.Sleep(50); }
        }
    }

    /// <summary>The viewer's data: its ENC1 payload opened with the key, as the page does it.</summary>
    public static Dictionary<string, object> Open(string html, string key)
    {
        string[] p = Regex.Match(html, @"ENC1\.[0-9A-Za-z+/=.]+").Value.Split('.');
        byte[] k = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(key), Convert.FromBase64String(p[2]), int.Parse(p[1]), HashAlgorithmName.SHA256).GetBytes(32);
        byte[] ct = Convert.FromBase64String(p[4]);
        using (Aes aes = Aes.Create())
        using (ICryptoTransform d = aes.CreateDecryptor(k, Convert.FromBase64String(p[3])))
        using (GZipStream gz = new GZipStream(new MemoryStream(d.TransformFinalBlock(ct, 0, ct.Length)), CompressionMode.Decompress))
        using (StreamReader r = new StreamReader(gz, Encoding.UTF8))
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
    }

    public static string Get(string url) { using (WebClient w = new WebClient { Encoding = Encoding.UTF8 }) return w.DownloadString(url); }
}
