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
}
