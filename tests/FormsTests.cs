/*
 * Drives the app's Windows Forms windows without user input: controls are found by type and text,
 * and buttons are clicked by invoking the protected OnClick through reflection. Each test builds a
 * form over a SyncService or an AppConfig, acts on it, then checks labels, the dialog result or
 * the saved settings. One test compiles and runs a separate program with mcs and mono, so that an
 * exception on a background thread ends that process where it can be seen. MainFormTests waits for
 * asynchronous updates by pumping messages with Application.DoEvents between short sleeps.
 */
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
    /// <summary>
    /// Searches only the direct children of parent, not nested ones; First throws when nothing
    /// matches, which fails the test.
    /// </summary>
    static T Find<T>(Control parent, Func<T, bool> which) where T : Control
    {
        return parent.Controls.OfType<T>().First(which);
    }

    /// <summary>
    /// PerformClick does nothing on a button that cannot be selected, such as one on a form that
    /// was never shown, so the protected OnClick is invoked to run the Click handlers directly.
    /// </summary>
    static void Click(Button b) { typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty }); }

    [Fact]
    public void LoginWithEmptyFieldsAsksForBoth()
    {
        using (LoginForm f = new LoginForm(new SyncService(new AppConfig())))
        {
            // With both boxes left empty, one message names both fields.
            Click(Find<Button>(f, b => b.Text == "Log in"));
            Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Please enter your e-mail and password.");
        }
    }

    [Fact]
    public void LoginClosedWhileTheServiceAnswersLeavesTheAppRunning()
    {
        // The test host swallows an exception on a pool thread, so the login runs in a process of
        // its own, as the app does: the dialog is closed while its login is still on the wire.
        const string run = @"using System; using System.Linq; using System.Net; using System.Net.Sockets; using System.Reflection; using System.Threading; using System.Windows.Forms; using Zaltavio;
static class Run { static void Main() {
  TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start();
  LoginForm f = new LoginForm(new SyncService(new AppConfig { ApiBase = ""http://127.0.0.1:"" + ((IPEndPoint)l.LocalEndpoint).Port }));
  f.Show();
  TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray(); boxes[0].Text = ""demo@zaltavio.test""; boxes[1].Text = ""demo1234"";
  typeof(Button).GetMethod(""OnClick"", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f.Controls.OfType<Button>().First(b => b.Text == ""Log in""), new object[] { EventArgs.Empty });
  Socket pending = l.Server.Accept(); f.Close(); f.Dispose(); pending.Close();
  Thread.Sleep(1500); Console.Write(""running""); } }";
        // bin is the folder holding the tests and the app's executable, so the compiled program
        // can both reference and load the app.
        string dir = Stands.NewDir(), src = Path.Combine(dir, "run.cs"), exe = Path.Combine(dir, "run.exe"), bin = AppDomain.CurrentDomain.BaseDirectory;
        File.WriteAllText(src, run);
        // Runs a process and returns its exit code and standard output joined by a space, so "0
        // running" means exit code 0 plus the program's output.
        Func<string, string, string> start = (file, args) =>
        {
            System.Diagnostics.ProcessStartInfo si = new System.Diagnostics.ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            // MONO_PATH lets the compiled program find the app's assembly in the test folder at
            // run time.
            si.EnvironmentVariables["MONO_PATH"] = bin;
            using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(si)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode + " " + o; }
        };
        // Exit code 0 from mcs means the program compiled against WinForms and the app.
        Assert.StartsWith("0", start("mcs", "-r:System.Windows.Forms -r:\"" + Path.Combine(bin, "ZALTAVIO-Tally-Online.exe") + "\" -out:\"" + exe + "\" \"" + src + "\""));
        // The program prints "running" only after waiting 1.5 seconds past closing the form, and
        // an unhandled exception on a pool thread in that time would end the process with a
        // non-zero code and no output.
        Assert.Equal("0 running", start("mono", "\"" + exe + "\""));
    }

    [Fact]
    public void SharingPasswordNeedsSixCharactersTypedTwice()
    {
        AppConfig cfg = new AppConfig();
        // The form edits the preference stored under "key1" inside cfg, and refused attempts leave
        // it unchanged.
        using (CompanyForm f = new CompanyForm(cfg, "key1", "Sample Traders Pvt Ltd"))
        {
            Find<RadioButton>(f, r => r.Text.StartsWith("Link + password")).Checked = true;
            TextBox[] boxes = f.Controls.OfType<TextBox>().ToArray();
            Button save = Find<Button>(f, b => b.Text == "Save");
            // Fills both boxes, clicks Save, and returns the text of the first red label, which is
            // where the validation message appears.
            Func<string, string, string> attempt = (a, b) =>
            {
                boxes[0].Text = a; boxes[1].Text = b;
                Click(save);
                return f.Controls.OfType<Label>().First(l => l.ForeColor == Theme.Red).Text;
            };
            // Five characters are one short of the minimum of six.
            Assert.Equal("Password must be at least 6 characters.", attempt("abc12", "abc12"));
            // The lengths pass here, so only the mismatch is reported.
            Assert.Equal("The two passwords do not match.", attempt("secret12", "secret13"));
            // After two refused attempts the company is still in its starting link mode.
            Assert.Equal("link", cfg.Pref("key1").Protect);
            boxes[0].Text = boxes[1].Text = "secret12";
            Click(save);
            Assert.Equal(DialogResult.OK, f.DialogResult);
        }
        // Save switched the mode to password and stored the password in a form that Unprotect
        // turns back into the text typed.
        Assert.Equal("password", cfg.Pref("key1").Protect);
        Assert.Equal("secret12", AppConfig.Unprotect(cfg.Pref("key1").PasswordEnc));
        // Saving also wrote app.json into the settings folder, which the test framework points at
        // a temporary root.
        Assert.True(File.Exists(Path.Combine(AppConfig.Dir, "app.json")));
    }

    [Fact]
    public void TrayCopyLinkShowsEachCompanyAsWrittenAndCopiesItsLink()
    {
        // The company is added straight to Online, so no server is needed.
        SyncService s = new SyncService(new AppConfig());
        s.Online.Add(new OnlineCompany { Name = "Gupta & Sons", Url = "http://127.0.0.1/v/g#k=1" });
        using (Tray t = new Tray(s, () => null))
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            // Build is private, so it is invoked to fill a menu the way the tray would.
            typeof(Tray).GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(t, new object[] { menu });
            ToolStripItem item = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Copy link").DropDownItems[0];
            // WinForms menus read a single & as a mnemonic marker, so the name is shown with it
            // doubled in order to appear as written.
            Assert.Equal("Gupta && Sons", item.Text);
            item.PerformClick();
            // The click copies the company's full URL, key fragment included, to the clipboard.
            Assert.Equal("http://127.0.0.1/v/g#k=1", Clipboard.GetText());
        }
    }
}

public class MainFormTests
{
    /// <summary>
    /// Polls up to 300 times, 50 ms apart (about 15 seconds), pumping messages so background
    /// updates reach the controls, and returns the first matching control's text once done accepts
    /// it, or null on timeout.
    /// </summary>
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

    /// <summary>
    /// Walks the control tree depth first, yielding each control before its children, so nested
    /// labels are found too.
    /// </summary>
    static System.Collections.Generic.IEnumerable<Control> All(Control c)
    {
        foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; }
    }

    [Fact]
    public void MainWindowShowsTallyStateOpenCompanyAndTheCountOnline()
    {
        // The plan here allows 2 companies and none are online yet, which gives "0 of 2
        // companies".
        SyncService s = Stands.Service(Stands.Tally(Stands.Sample()), 2);
        using (MainForm f = new MainForm(s))
        {
            f.Show();
            Assert.NotNull(Wait(f, c => c.Text.StartsWith("●"), t => t == "●  Tally connected  ·  company open in Tally:"));
            Assert.NotNull(Wait(f, c => c.Text == "Sample Traders Pvt Ltd", t => true));
            Assert.NotNull(Wait(f, c => c.Text.EndsWith(" companies"), t => t == "0 of 2 companies"));
            Assert.NotNull(Wait(f, c => c.Text.StartsWith("Plan: "), t => t == "Plan: Free trial   ·   Choose a plan"));
            // A refresh disposes the rows it replaces, so their window handles do not pile up.
            Control row = All(f).First(c => c.Text.StartsWith("No companies online yet."));
            s.RefreshOnline();
            // Waits up to about 5 seconds for the refresh to replace the row.
            for (int i = 0; i < 100 && !row.IsDisposed; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            Assert.True(row.IsDisposed);
            f.ReallyClose = true;
        }
    }
}
