/*
 * Tests SyncService and Api against a local web service whose plan limit is set by each test,
 * together with a Tally port serving the sample data. Uploads go through Stands.Upload, which
 * starts one and waits for Busy to clear. The outcome is then read from State, Message, Link and
 * Online.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Zaltavio;

public class ServiceTests
{
    [Fact]
    public void LoginTakesTheRightPasswordOnly()
    {
        Api api = new Api(new AppConfig { ApiBase = Stands.Web(2) });
        ApiException ex = Assert.Throws<ApiException>(() => api.Login(Stands.Email, "wrong"));
        // A wrong password gives status 401, with a message ready to show the user.
        Assert.Equal(401, ex.Status);
        Assert.Equal("Wrong e-mail or password.", ex.Message);
        Dictionary<string, object> j = api.Login(Stands.Email, Stands.Password);
        Assert.NotEqual("", Api.Str(j, "token"));
        Assert.Equal("Demo Owner", Api.Str((Dictionary<string, object>)j["user"], "name"));
    }

    [Fact]
    public void LinkModeUploadOpensWithTheLinkKeyAndKeepsItsLink()
    {
        SyncService s = Stands.Service(Stands.Tally(Stands.Sample()), 2);
        Stands.Upload(s, null);
        Assert.Equal("done", s.State);
        string link = s.Link;
        // In link mode the key travels in the URL fragment after #k=, so the page is fetched
        // without it and opened with the rest.
        int k = link.IndexOf("#k=");
        Assert.True(k > 0);
        Dictionary<string, object> data = Stands.Open(Stands.Get(link.Substring(0, k)), link.Substring(k + 3));
        Assert.Equal(13, ((System.Collections.ArrayList)data["v"]).Count);
        Assert.Single(s.Online);
        // Max reflects the server's plan, which is 2 in this test.
        Assert.Equal("2", s.Max.ToString());
        Stands.Upload(s, null);
        // A second upload of the same company keeps both the link and its key.
        Assert.Equal(link, s.Link);
    }

    [Fact]
    public void PasswordModeUploadOpensWithThePassword()
    {
        SyncService s = Stands.Service(Stands.Tally(Stands.Sample()), 2);
        TallyEngine en = new TallyEngine("localhost", s.Cfg.TallyPort, Stands.NewDir(), "");
        // Preferences are keyed by the company's Key, so a separate engine on the same Tally port
        // is used to look it up.
        CompanyPref pref = s.Cfg.Pref(en.CurrentCompany(null).Key);
        pref.Protect = "password";
        pref.PasswordEnc = AppConfig.Protect("secret12");
        Stands.Upload(s, null);
        Assert.Equal("done", s.State);
        // In password mode the link carries no key, and the page opens with the password instead.
        Assert.DoesNotContain("#k=", s.Link);
        Dictionary<string, object> data = Stands.Open(Stands.Get(s.Link), "secret12");
        Assert.Equal("Sample Traders Pvt Ltd", ((Dictionary<string, object>)data["head"])["company"]);
    }

    [Fact]
    public void PlanLimitRefusesANewCompanyAndRemoveFreesIt()
    {
        SyncService s = Stands.Service(Stands.Tally(Stands.Sample()), 1);
        Stands.Upload(s, null);
        Stands.Upload(s, "Demo Retail");
        Assert.Equal("error", s.State);
        // With a limit of 1, the second company is refused with state "error" while the first
        // stays online.
        Assert.StartsWith("Your plan allows 1 company online", s.Message);
        Assert.Equal(1, s.Max);
        Assert.Equal("trial", s.PlanState);
        // Removing the only online company frees the slot, and the same upload then succeeds.
        s.Remove(s.Online[0].Key);
        Assert.Empty(s.Online);
        Stands.Upload(s, "Demo Retail");
        Assert.Equal("done", s.State);
    }

    [Fact]
    public void AnEndedTokenLogsTheAppOut()
    {
        SyncService s = Stands.Service(Stands.Tally(Stands.Sample()), 2);
        s.RefreshOnline();
        Assert.True(s.Cfg.LoggedIn);
        // Logging out on the server ends the token, and the next refresh leaves the config logged
        // out.
        s.Api.Logout();
        s.RefreshOnline();
        Assert.False(s.Cfg.LoggedIn);
    }

    [Fact]
    public void HeadlessTestModeEndsWithExitCodeZero()
    {
        int tally = Stands.Tally(Stands.Sample());
        // After /test come the web address, e-mail, password and Tally port, and Main returns 0
        // for this run.
        Assert.Equal(0, Program.Main(new[] { "/test", Stands.Web(2), Stands.Email, Stands.Password, tally.ToString() }));
    }
}
