/*
 * Checks TallyEngine against sample company data served on a local port, covering a full sync into
 * an encrypted viewer file, an incremental sync after the sample XML is edited in place, and the
 * errors CurrentCompany raises. Each test builds an engine from a Tally port, a fresh output
 * folder and the viewer template, reads the current company, then calls Sync with a key. Results
 * are checked by reading the viewer file back through Stands.Open with that same key. The
 * incremental test relies on one engine instance keeping what it read between Sync calls, since
 * its later calls must read only the changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using Zaltavio;

public class EngineTests
{
    /// <summary>
    /// Takes the first element of each row in the decrypted "v" list as a long, which is the
    /// voucher id the tests compare, such as 103 leaving and 114 arriving.
    /// </summary>
    static List<long> Ids(Dictionary<string, object> data)
    {
        return ((ArrayList)data["v"]).Cast<ArrayList>().Select(v => Convert.ToInt64(v[0])).ToList();
    }

    [Fact]
    public void SyncWritesTheSampleCompanyIntoTheEncryptedViewer()
    {
        // Stands.Sample copies the data to a new file for each test, so edits made by one test
        // never reach another.
        TallyEngine en = new TallyEngine("localhost", Stands.Tally(Stands.Sample()), Stands.NewDir(), SyncService.TemplatePath());
        TallyCompany co = en.CurrentCompany(null);
        Assert.Equal("Sample Traders Pvt Ltd", co.Name);
        Assert.Equal("Yes", co.Current);
        Assert.Equal("113", co.AltVch);
        SyncResult res = en.Sync(co, "the-key", false);
        Assert.Equal(13, res.Vouchers);
        Dictionary<string, object> data = Stands.Open(File.ReadAllText(res.ViewerPath), "the-key");
        Assert.Equal("Sample Traders Pvt Ltd", ((Dictionary<string, object>)data["head"])["company"]);
        Assert.Equal("20240525", ((Dictionary<string, object>)data["head"])["to"]);
        ArrayList sharma = ((ArrayList)((Dictionary<string, object>)data["m"])["ledgers"]).Cast<ArrayList>().First(l => (string)l[0] == "Sharma Electronics");
        // A debit balance carries a minus sign in the viewer data, so this party's balance comes
        // out as -25000.
        Assert.Equal(-25000, Convert.ToDouble(sharma[2]));
        // The sales invoice: party debit, its bill leg, and two outward inventory lines.
        ArrayList sale = ((ArrayList)data["v"]).Cast<ArrayList>().First(v => Convert.ToInt64(v[0]) == 101);
        // Index 9 of a voucher row holds its ledger entries and index 10 its inventory lines, and
        // the party entry comes first with its bill allocations at index 2.
        ArrayList party = (ArrayList)((ArrayList)sale[9])[0];
        Assert.Equal(-11800, Convert.ToDouble(party[1]));
        Assert.Equal("S-001", ((ArrayList)((ArrayList)party[2])[0])[0]);
        Assert.Equal(2, ((ArrayList)sale[10]).Count);
    }

    [Fact]
    public void NextSyncReadsOnlyWhatChangedAndDropsDeletedVouchers()
    {
        // The path is kept so the test can edit the very XML that the Tally port serves between
        // syncs.
        string data = Stands.Sample();
        TallyEngine en = new TallyEngine("localhost", Stands.Tally(data), Stands.NewDir(), SyncService.TemplatePath());
        List<string> log = new List<string>();
        // Log lines are collected so the wording can tell a full read apart from an incremental
        // one.
        en.Log = log.Add;
        en.Sync(en.CurrentCompany(null), "k", false);

        XDocument doc = XDocument.Load(data);
        List<XElement> vch = doc.Descendants("VOUCHER").ToList();
        // Raising ALTERID along with the narration makes voucher 105 one of the two altered or new
        // vouchers that the next log line counts.
        XElement altered = vch.First(v => (string)v.Element("MASTERID") == "105");
        altered.Element("NARRATION").Value = "Rent for April, altered";
        altered.Element("ALTERID").Value = "200";
        // A copy of voucher 104, given MASTERID 114 and ALTERID 201, is the new voucher; 103 is
        // then removed, so the total stays at 13 (13 + 1 - 1).
        XElement added = new XElement(vch.First(v => (string)v.Element("MASTERID") == "104"));
        added.Element("MASTERID").Value = "114";
        added.Element("ALTERID").Value = "201";
        altered.Parent.Add(added);
        vch.First(v => (string)v.Element("MASTERID") == "103").Remove();
        doc.Save(data);

        log.Clear();
        SyncResult res = en.Sync(en.CurrentCompany(null), "k", false);
        // Only the changes are read: 105 and 114 make 2, 103 gives "removed 1", and the masters
        // are not read again.
        Assert.Contains(log, l => l.StartsWith("Read 2 new or altered vouchers") && l.EndsWith("removed 1"));
        Assert.DoesNotContain(log, l => l.StartsWith("Read the masters"));
        Dictionary<string, object> opened = Stands.Open(File.ReadAllText(res.ViewerPath), "k");
        Assert.Equal(13, res.Vouchers);
        Assert.DoesNotContain(103L, Ids(opened));
        Assert.Contains(114L, Ids(opened));
        Assert.Contains(((ArrayList)opened["v"]).Cast<ArrayList>(), v => (string)v[6] == "Rent for April, altered");

        log.Clear();
        // A third sync with nothing changed reads nothing at all.
        en.Sync(en.CurrentCompany(null), "k", false);
        Assert.DoesNotContain(log, l => l.StartsWith("Read"));
    }

    [Fact]
    public void CurrentCompanyTellsWhatIsWrongWithTally()
    {
        string data = Stands.Sample();
        // An empty template path is enough here because no sync is made.
        TallyEngine en = new TallyEngine("localhost", Stands.Tally(data), Stands.NewDir(), "");
        // The name matches regardless of case and the trailing space.
        Assert.Equal("Demo Retail", en.CurrentCompany("demo retail ").Name);
        Assert.Contains("is not open in Tally", Assert.Throws<TallyException>(() => en.CurrentCompany("Nobody Ltd")).Message);
        XDocument doc = XDocument.Load(data);
        // With CURRENT blanked, asking for the current company with null fails instead of
        // returning one.
        doc.Root.Element("CURRENT").Value = "";
        doc.Save(data);
        Assert.Contains("No company is open", Assert.Throws<TallyException>(() => en.CurrentCompany(null)).Message);
        // Nothing listens on a fresh free port, which yields the not-running message.
        TallyEngine off = new TallyEngine("localhost", Stands.FreePort(), Stands.NewDir(), "");
        Assert.Contains("Tally is not running", Assert.Throws<TallyException>(() => off.CurrentCompany(null)).Message);
    }
}
