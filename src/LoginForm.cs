/*
 * Three WinForms dialogs that read and write the shared app configuration. LoginForm collects an
 * e-mail and password and runs the login call on a thread-pool thread. It then posts the result
 * back to the UI thread, where a success stores the token, e-mail and user name, saves the config,
 * and hands the company list and plan to the sync service. CompanyForm edits one company's sharing
 * preference (link only or link plus password) and saves it. TdlForm shows the Tally setup steps
 * and lets the user copy the add-on file path. Each constructor calls Theme.Dpi before setting
 * ClientSize, inside a SuspendLayout/ResumeLayout(false) pair.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace Zaltavio
{
    /// <summary>Log in with the account e-mail and password.</summary>
    public class LoginForm : Form
    {
        /// <summary>
        /// Supplies the config (Cfg) and the API client, and receives the login results (Online and
        /// plan) when DoLogin succeeds.
        /// </summary>
        private readonly SyncService svc;
        /// <summary>
        /// These are fields rather than constructor locals because DoLogin reads them and its
        /// posted callback updates them.
        /// </summary>
        private TextBox email, pass;
        private Button go;
        private Label err;

        public LoginForm(SyncService s)
        {
            svc = s;
            Text = "ZALTAVIO Online – Log in";
            Icon = Theme.AppIcon();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            SuspendLayout();
            Theme.Dpi(this);
            ClientSize = new Size(420, 560);
            Font = Theme.F(10);

            // Branded masthead
            var head = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Theme.Deep };
            // The masthead is fully redrawn on every repaint: a gradient fill first, then the
            // wordmark and the two captions on top of it.
            head.Paint += (o, e) =>
            {
                var g = e.Graphics;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var lg = new LinearGradientBrush(head.ClientRectangle, Theme.Deep, Color.FromArgb(20, 70, 168), 25f))
                    g.FillRectangle(lg, head.ClientRectangle);
                // Theme.Wordmark returns a width, which places "Online" just after the wordmark
                // with a small gap.
                var w = Theme.Wordmark(g, Theme.S(34), Theme.S(34), Theme.S(54));
                TextRenderer.DrawText(g, "Online", Theme.F(15, FontStyle.Bold), new Point(Theme.S(34) + w + Theme.S(4), Theme.S(58)), Theme.Saffron);
                TextRenderer.DrawText(g, "Your Tally reports on every phone and PC", Theme.F(9.5f), new Point(Theme.S(38), Theme.S(102)), Color.FromArgb(201, 215, 242));
            };
            Controls.Add(head);

            // x is the left margin and fw the field width. y is a running top edge, advanced after
            // each block so the rows stack: labels at 172, e-mail at 246, password at 312, error
            // at 382, button at 424 and links at 482.
            const int x = 40, fw = 340;
            int y = 172;
            Controls.Add(new Label { Text = "Log in", Font = Theme.F(16, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(x - 2, y), AutoSize = true });
            Controls.Add(new Label { Text = "Use the e-mail and password of your zaltavio.com account.", ForeColor = Theme.Mute, Location = new Point(x, y + 36), Size = new Size(fw, 22), Font = Theme.F(9.5f) });
            y += 74;
            Controls.Add(new Label { Text = "E-mail", Font = Theme.F(9.5f, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(x, y), AutoSize = true });
            // The e-mail is prefilled from the saved config. The Shown handler uses this to decide
            // which box gets focus.
            email = new TextBox { Location = new Point(x, y + 22), Width = fw, Font = Theme.F(12), Text = svc.Cfg.Email };
            Controls.Add(email);
            y += 66;
            Controls.Add(new Label { Text = "Password", Font = Theme.F(9.5f, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(x, y), AutoSize = true });
            pass = new TextBox { Location = new Point(x, y + 22), Width = fw, Font = Theme.F(12), UseSystemPasswordChar = true };
            Controls.Add(pass);
            // The checkbox sits at the right end of the password label row (x + fw - 62 = 318).
            var show = new CheckBox { Text = "Show", Location = new Point(x + fw - 62, y - 2), AutoSize = true, ForeColor = Theme.Mute, Font = Theme.F(9) };
            show.CheckedChanged += (o, e) => pass.UseSystemPasswordChar = !show.Checked;
            Controls.Add(show);
            y += 70;

            err = new Label
            {
                Location = new Point(x, y), Size = new Size(fw, 40),
                ForeColor = Theme.Red, Font = Theme.F(9.5f)
            };
            Controls.Add(err);
            go = Theme.Btn("Log in", Theme.Navy, Color.White, fw, 44);
            go.Location = new Point(x, y + 42);
            go.Click += (o, e) => DoLogin();
            Controls.Add(go);
            // Pressing Enter in either box runs DoLogin through the button's Click handler.
            AcceptButton = go;
            y += 100;

            var newAcc = Theme.Link("Create a new account");
            newAcc.Location = new Point(x, y);
            newAcc.LinkClicked += (o, e) => Theme.Open(svc.Cfg.ApiBase + "/account/signup.php");
            var forgot = Theme.Link("Forgot password?");
            forgot.Location = new Point(x + fw - 112, y);
            forgot.LinkClicked += (o, e) => Theme.Open(svc.Cfg.ApiBase + "/account/forgot.php");
            Controls.Add(newAcc);
            Controls.Add(forgot);

            // Focus goes to the e-mail box only when it is empty. Otherwise a returning user lands
            // in the password box.
            Shown += (o, e) => { if (email.Text == "") email.Focus(); else pass.Focus(); };
            ResumeLayout(false);
        }

        private void DoLogin()
        {
            // Only the e-mail is trimmed. Spaces in the password are sent as typed.
            string em = email.Text.Trim();
            string pw = pass.Text;
            // Empty input is rejected before any request is made, and the button stays enabled.
            if (em == "" || pw == "") { err.Text = "Please enter your e-mail and password."; return; }
            // Disabling the button blocks a second request while one is running. The posted
            // callback re-enables it whatever the outcome.
            go.Enabled = false;
            go.Text = "Logging in…";
            err.Text = "";
            UseWaitCursor = true;
            // The network call runs off the UI thread so the form keeps painting. em and pw are
            // copied into locals first, so the worker never reads the controls.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string msg = null;
                System.Collections.Generic.Dictionary<string, object> data = null;
                // Any exception becomes msg, and data stays null. The callback therefore tests msg
                // and never touches data on failure.
                try { data = svc.Api.Login(em, pw); }
                catch (ApiException ex) { msg = ex.Message; }
                catch (Exception ex) { msg = ex.Message; }
                // Posts back to the form's thread. The button, cursor and error label are restored
                // here on both the success and failure paths. A dialog closed in the meantime has
                // no handle, so BeginInvoke throws and the result is dropped.
                try { BeginInvoke(new Action(() =>
                {
                    UseWaitCursor = false;
                    go.Enabled = true;
                    go.Text = "Log in";
                    // On failure the error is shown and the password is selected for retyping. The
                    // early return leaves the config untouched.
                    if (msg != null) { err.Text = msg; pass.SelectAll(); pass.Focus(); return; }
                    // Token, e-mail and user name are set and then persisted by Cfg.Save. Online
                    // and the plan are set on the service after the save, which does not include
                    // them.
                    svc.Cfg.Token = Api.Str(data, "token");
                    svc.Cfg.Email = em;
                    // This indexer requires data to contain a "user" entry. The as cast gives null
                    // if that entry is not a dictionary, and the null is passed on to Api.Str.
                    var u = data["user"] as System.Collections.Generic.Dictionary<string, object>;
                    svc.Cfg.UserName = Api.Str(u, "name");
                    svc.Cfg.Save();
                    svc.Online = Api.Companies(data);
                    svc.ReadPlan(data);
                    // Setting OK tells the ShowDialog caller that the login succeeded. A form
                    // closed any other way returns a different result.
                    DialogResult = DialogResult.OK;
                    Close();
                })); } catch (InvalidOperationException) { }
            });
        }
    }

    /// <summary>Per-company sharing: anyone-with-link or link + password.</summary>
    public class CompanyForm : Form
    {
        public CompanyForm(AppConfig cfg, string key, string name)
        {
            // The Save handler writes Protect and PasswordEnc on this preference object, then
            // calls cfg.Save.
            var pref = cfg.Pref(key);
            Text = name + " – Sharing";
            Icon = Theme.AppIcon();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = Color.White;
            SuspendLayout();
            Theme.Dpi(this);
            ClientSize = new Size(440, 330);
            Font = Theme.F(10);
            // UseMnemonic is off so an ampersand in the company name shows literally instead of
            // underlining the next letter.
            Controls.Add(new Label { UseMnemonic = false, Text = name, Font = Theme.F(13, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(24, 18), Size = new Size(400, 28), AutoEllipsis = true });
            Controls.Add(new Label { Text = "Who can open the link?", ForeColor = Theme.Mute, Location = new Point(24, 50), AutoSize = true });
            // Any Protect value other than "password", including an unset one, starts the dialog
            // on link only.
            var rLink = new RadioButton { Text = "Link only – anyone with the link can open it", Location = new Point(24, 80), AutoSize = true, Checked = pref.Protect != "password" };
            var rPass = new RadioButton { Text = "Link + password – the link asks for a password", Location = new Point(24, 108), AutoSize = true, Checked = pref.Protect == "password" };
            Controls.Add(rLink);
            Controls.Add(rPass);
            var l1 = new Label { Text = "Password", Location = new Point(44, 146), AutoSize = true, Font = Theme.F(9.5f, FontStyle.Bold) };
            // The stored password is decrypted to prefill the box. The confirm box gets the same
            // text, so saving without edits passes the match check.
            var p1 = new TextBox { Location = new Point(44, 168), Width = 360, UseSystemPasswordChar = true, Text = AppConfig.Unprotect(pref.PasswordEnc) };
            var l2 = new Label { Text = "Confirm password", Location = new Point(44, 200), AutoSize = true, Font = Theme.F(9.5f, FontStyle.Bold) };
            var p2 = new TextBox { Location = new Point(44, 222), Width = 360, UseSystemPasswordChar = true, Text = p1.Text };
            Controls.AddRange(new Control[] { l1, p1, l2, p2 });
            // The password fields are enabled only while Link + password is selected. The handler
            // is hooked to rLink alone because toggling either radio button changes rLink's state,
            // and upd() runs once here to set the starting state.
            Action upd = () => { foreach (Control c in new Control[] { l1, p1, l2, p2 }) c.Enabled = rPass.Checked; };
            rLink.CheckedChanged += (o, e) => upd();
            upd();
            var err = new Label { Location = new Point(24, 256), Size = new Size(260, 40), ForeColor = Theme.Red, Font = Theme.F(9) };
            var ok = Theme.Btn("Save", Theme.Navy, Color.White, 120, 38);
            ok.Location = new Point(296, 272);
            ok.Click += (o, e) =>
            {
                if (rPass.Checked)
                {
                    // A bad password shows a message and returns, leaving the dialog open with
                    // nothing saved. For example, "abc12" (five characters) fails the first check.
                    if (p1.Text.Length < 6) { err.Text = "Password must be at least 6 characters."; return; }
                    if (p1.Text != p2.Text) { err.Text = "The two passwords do not match."; return; }
                    pref.Protect = "password";
                    pref.PasswordEnc = AppConfig.Protect(p1.Text);
                }
                else pref.Protect = "link";
                cfg.Save();
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(err);
            Controls.Add(ok);
            AcceptButton = ok;
            ResumeLayout(false);
        }
    }

    /// <summary>Steps for loading the add-on into Tally.</summary>
    public class TdlForm : Form
    {
        public TdlForm()
        {
            Text = "Add ZALTAVIO Online to Tally";
            Icon = Theme.AppIcon();
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = Color.White;
            SuspendLayout();
            Theme.Dpi(this);
            ClientSize = new Size(560, 420);
            Font = Theme.F(10);

            // The one path is shown in the read-only box and also placed on the clipboard by Copy
            // path.
            string main = Program.TdlPath("ZALTAVIO-Tally-Online.tdl");
            Controls.Add(new Label { Text = "Add ZALTAVIO Online to Tally (one time)", Font = Theme.F(12.5f, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(24, 18), AutoSize = true });
            // UseMnemonic is off so the "&" in "TDLs & Add-Ons" is displayed rather than treated
            // as an access key.
            Controls.Add(new Label
            {
                Location = new Point(24, 54), Size = new Size(512, 220), ForeColor = Theme.Text, UseMnemonic = false,
                Text = "1.  In TallyPrime press  F1 (Help)  →  TDLs & Add-Ons  →  F4 Manage Local TDLs.\n" +
                       "2.  Set  Load TDL files on startup  to  Yes.\n" +
                       "3.  In  List of TDL files to preload,  paste the path below (Ctrl+V) and press Enter, then save (Ctrl+A).\n" +
                       "4.  Restart Tally.\n\n" +
                       "Then:\n" +
                       "•  Gateway of Tally  →  ZALTAVIO Online (upload & copy link)  uploads the open company and copies its link.\n" +
                       "•  Esc on the Gateway (closing Tally) first asks  \u201cUpload to ZALTAVIO Online?\u201d, then Tally's Quit.\n\n" +
                       "Added ZALTAVIO before? In F4, replace the old ZALTAVIO.tdl / ZALTAVIO-AskOnClose.tdl lines with this one file."
            });
            // y0 anchors the path box, the Copy button (2 px higher) and the caption 26 px below.
            int y0 = 296;
            var box = new TextBox { Location = new Point(24, y0), Width = 400, ReadOnly = true, Text = main, BackColor = Theme.Mist };
            var cp = Theme.Btn("Copy path", Color.White, Theme.Navy, 104, 30);
            cp.Location = new Point(432, y0 - 2);
            cp.Font = Theme.F(9, FontStyle.Bold);
            // Any exception from Clipboard.SetText is swallowed, and the button then keeps its
            // "Copy path" text.
            cp.Click += (o, e) => { try { Clipboard.SetText(main); cp.Text = "Copied ✓"; } catch { } };
            Controls.Add(box);
            Controls.Add(cp);
            Controls.Add(new Label { Text = "ZALTAVIO Online add-on for Tally (one file)", Location = new Point(24, y0 + 26), AutoSize = true, ForeColor = Theme.Mute, Font = Theme.F(8.5f) });
            var c = Theme.Btn("Done", Theme.Navy, Color.White, 110, 36);
            c.Location = new Point(426, 372);
            // Done only closes the form. No DialogResult is set here.
            c.Click += (o, e) => Close();
            Controls.Add(c);
            ResumeLayout(false);
        }
    }
}
