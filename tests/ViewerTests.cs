/*
 * Opens generated viewer pages in a headless browser through a chromedriver process and the
 * WebDriver HTTP protocol, then reads each page by running scripts in it. The constructor starts
 * chromedriver on a free port and retries creating a session until the driver answers, and Dispose
 * deletes that session and kills the driver. Call sends JSON to the session URL, and Wait repeats
 * a script until it returns a non-empty string. The test builds a viewer from the sample data,
 * works out one ledger balance straight from the XML, and compares it, along with the lock
 * screen's behaviour, against what the page shows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;
using Zaltavio;

/// <summary>The viewer page in headless Chromium (Debian's chromium and chromium-driver), driven over WebDriver.</summary>
public class ViewerTests : IDisposable
{
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    readonly Process driver;
    readonly string session, url;

    public ViewerTests()
    {
        int port = Stands.FreePort();
        driver = Process.Start(new ProcessStartInfo("chromedriver", "--port=" + port) { UseShellExecute = false, RedirectStandardOutput = true });
        url = "http://127.0.0.1:" + port + "/session";
        // A fresh profile folder for each instance keeps browser runs apart.
        var args = new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync", "--user-data-dir=" + Stands.NewDir() };
        var caps = new { capabilities = new { alwaysMatch = new Dictionary<string, object> { { "browserName", "chrome" }, { "goog:chromeOptions", new { binary = "/usr/bin/chromium", args } } } } };
        // Retries every 100 ms while chromedriver is still starting, and lets the WebException
        // through after about 100 failures.
        for (int i = 0; session == null; i++)
        {
            try { session = (string)((Dictionary<string, object>)Call("POST", "", caps)["value"])["sessionId"]; }
            catch (WebException) { if (i > 100) throw; Thread.Sleep(100); }
        }
        // From here url points at the session, and every Call path is relative to it.
        url += "/" + session;
    }

    public void Dispose()
    {
        // Deleting the session may fail if the driver is already gone, but the driver is killed
        // either way.
        try { Call("DELETE", "", null); } catch (WebException) { }
        driver.Kill();
    }

    Dictionary<string, object> Call(string method, string path, object body)
    {
        using (WebClient w = new WebClient { Encoding = Encoding.UTF8 })
        {
            w.Headers[HttpRequestHeader.ContentType] = "application/json";
            // POST sends the body as JSON, while any other method, such as DELETE, sends an empty
            // body.
            string r = method == "POST" ? w.UploadString(url + path, Js.Serialize(body)) : w.UploadString(url + path, method, "");
            return Js.Deserialize<Dictionary<string, object>>(r);
        }
    }

    /// <summary>Runs script in the page until it returns a non-empty string.</summary>
    string Wait(string script)
    {
        // Tries up to 300 times, 100 ms apart (about 30 seconds), and returns "" on timeout, which
        // then fails the assertion comparing it.
        for (int i = 0; i < 300; i++)
        {
            // WebDriver wraps the script's return value in "value".
            object v = Call("POST", "/execute/sync", new { script, args = new object[0] })["value"];
            if (v is string && (string)v != "") return (string)v;
            Thread.Sleep(100);
        }
        return "";
    }

    [Fact]
    public void LinkKeyOpensTheBooksAndAWrongPasswordIsTold()
    {
        string data = Stands.Sample();
        TallyEngine en = new TallyEngine("localhost", Stands.Tally(data), Stands.NewDir(), SyncService.TemplatePath());
        // The viewer file's path becomes a file: URI the browser can load.
        string page = new Uri(en.Sync(en.CurrentCompany(null), "link-key-1", false).ViewerPath).AbsoluteUri;

        // The closing balance of Sharma Electronics, from the sample data itself; its optional voucher stays out.
        XElement co = XDocument.Load(data).Root.Elements("COMPANY").First();
        // The balance is the opening balance plus every party entry from non-optional vouchers.
        double close = TallyKit.Num((string)co.Elements("LEDGER").First(l => (string)l.Attribute("NAME") == "Sharma Electronics").Element("OPENINGBALANCE"));
        foreach (XElement e in co.Descendants("ALLLEDGERENTRIES.LIST").Where(e => (string)e.Element("LEDGERNAME") == "Sharma Electronics" && (string)e.Parent.Element("ISOPTIONAL") != "Yes"))
            close += TallyKit.Num((string)e.Element("AMOUNT"));
        // A negative total shows as its absolute value in Indian grouping followed by Dr, and a
        // positive one with Cr.
        string expected = TallyKit.Indian(Math.Abs(close)) + (close < 0 ? " Dr" : " Cr");

        // With the key in the fragment, the page opens without asking.
        Call("POST", "/url", new { url = page + "#k=link-key-1" });
        Assert.Equal(expected, Wait("var r=[...document.querySelectorAll('#led tr.row')].find(t=>t.dataset.n=='Sharma Electronics');return r?r.cells[1].textContent:''"));

        // Without the fragment, the lock form shows and the tabs stay hidden.
        Call("POST", "/url", new { url = page });
        Assert.Equal("false", Wait("return String(document.getElementById('lock').hidden)"));
        Assert.Equal("none", Wait("return getComputedStyle(document.getElementById('tabs')).display"));
        Wait("document.getElementById('pw').value='wrong';document.getElementById('pf').requestSubmit();return 'sent'");
        // Messages starting "Opening" are skipped, so the wait lasts until the attempt to open the
        // data has finished.
        Assert.Equal("Wrong password. Please try again.", Wait("var t=document.getElementById('lockmsg').textContent;return t.startsWith('Opening')?'':t"));
        Wait("document.getElementById('pw').value='link-key-1';document.getElementById('pf').requestSubmit();return 'sent'");
        // Once the page is unlocked with the link key as the password, the day book lists the
        // optional voucher that the ledger balance left out.
        Assert.Equal("18-05-2024Sales Optional4Sharma Electronics2,950.00", Wait("var r=[...document.querySelectorAll('#day tr.row')].find(t=>t.textContent.includes('Optional'));return r?r.textContent:''"));
    }
}
