using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using Zaltavio;

/// <summary>The windows' own rules; they need a display (the tests run under xvfb-run).</summary>
public class FormsTests
{
    static T Find<T>(Control parent, Func<T, bool> which) where T : Control
    {
        return parent.Controls.OfType<T>().First(which);
    }

    static void Click(Button b) { typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty }); }

    [Fact]
    public void LoginWithEmptyFieldsAsksForBoth()
    {
        using (LoginForm f = new LoginForm(new SyncService(new AppConfig())))
        {
            Click(Find<Button>(f, b => b.Text == "Log in"));
            Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Please enter your e-mail and password.");
        }
    }

    [Fact]
    public void SharingPasswordNeedsSixCharactersTypedTwice()
    {
        AppConfig cfg = new AppConfig();
        using (CompanyForm f = new CompanyForm(cfg, "key1", "Sample Traders Pvt Ltd"))
        {
            Find<RadioButton>(f, r => r.Text.StartsWith("Link + password")).Checked = true;
            TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
            Button save = Find<Button>(f, b => b.Text == "Save");
            Func<string, string, string> attempt = (a, b) =>
            {
                boxes[0].Text = a; boxes[1].Text = b;
                Click(save);
                return f.Controls.OfType<Label>().First(l => l.ForeColor == Theme.Red).Text;
            };
            Assert.Equal("Password must be at least 6 characters.", attempt("abc12", "abc12"));
            Assert.Equal("The two passwords do not match.", attempt("secret12", "secret13"));
            Assert.Equal("link", cfg.Pref("key1").Protect);
            boxes[0].Text = boxes[1].Text = "secret12";
            Click(save);
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        Assert.Equal("password", cfg.Pref("key1").Protect);
        Assert.Equal("secret12", AppConfig.Unprotect(cfg.Pref("key1").PasswordEnc));
        Assert.True(File.Exists(Path.Combine(AppConfig.Dir, "app.json")));
    }

    [Fact]
    public void TrayCopyLinkShowsEachCompanyAsWrittenAndCopiesItsLink()
    {
        SyncService s = new SyncService(new AppConfig());
        s.Online.Add(new OnlineCompany { Name = "Gupta & Sons", Url = "http://127.0.0.1/v/g#k=1" });
        using (Tray t = new Tray(s, () => null))
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            typeof(Tray).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { menu });
            ToolStripItem item = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Copy link").DropDownItems[0];
            Assert.Equal("Gupta && Sons", item.Text);
            item.PerformClick();
            Assert.Equal("http://127.0.0.1/v/g#k=1", Clipboard.GetText());
        }
    }
}

public class MainFormTests
{
    static string Wait(Control root, Func<Control, bool> which, Func<string, bool> done)
    {
        for (int i = 0; i < 300; i++)
        {
            Application.DoEvents();
            Control c = All(root).FirstOrDefault(which);
            if (c != null && done(c.Text)) return c.Text;
            System.Threading.Thread.Sleep(50);
        }
        return null;
    }

    static System.Collections.Generic.IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; }
    }

    [Fact]
    public void MainWindowShowsTallyStateOpenCompanyAndTheCountOnline()
    {
        SyncService s = Stands.Service(Stands.Tally(Stands.Sample()), 2);
        using (MainForm f = new MainForm(s))
        {
            f.Show();
            Assert.NotNull(Wait(f, c => c.Text.StartsWith("●"), t => t == "●  Tally connected  ·  company open in Tally:"));
            Assert.NotNull(Wait(f, c => c.Text == "Sample Traders Pvt Ltd", t => true));
            Assert.NotNull(Wait(f, c => c.Text.EndsWith(" companies"), t => t == "0 of 2 companies"));
            Assert.NotNull(Wait(f, c => c.Text.StartsWith("Plan: "), t => t == "Plan: Free trial   ·   Choose a plan"));
            f.ReallyClose = true;
        }
    }
}
