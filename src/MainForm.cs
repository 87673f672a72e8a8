/*
 * Shows the main window of the uploader: the signed-in user, whether a company is detected as open
 * in TallyEngine, an upload button with progress, the link of the open company, and a card for
 * each company in svc.Online. Control flows one way: SyncService raises Changed, and the handler
 * marshals RefreshUi onto the UI thread. A four-second timer runs CheckTally on a pool thread and
 * posts the detected company back. The form, RefreshUi, ShowOpenCompany and Row share openKey and
 * openCo. Whenever svc.Busy is true, the upload panel belongs to RefreshUi and the Tally checks
 * leave it alone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Zaltavio
{
    public class MainForm : Form
    {
        readonly SyncService svc;
        /// <summary>
        /// Labels of the upload panel and list header; RefreshUi, ShowOpenCompany and CheckTally
        /// all rewrite them, always on the UI thread.
        /// </summary>
        Label who, tallyState, openName, linkFor, step, count;
        LinkLabel planLink;
        /// <summary>
        /// Key and name of the company last detected by CheckTally; a null key means no company was
        /// found. RefreshUi may also set them after a finished upload.
        /// </summary>
        string openKey = null, openCo = null;
        Button upload;
        ProgressBar bar;
        TextBox lastLink;
        Button copyLast;
        FlowLayoutPanel list;
        CheckBox autostart;
        System.Windows.Forms.Timer tallyTimer;
        /// <summary>
        /// Read only in FormClosing: while false, a user close just hides the window.
        /// </summary>
        public bool ReallyClose;

        public MainForm(SyncService s)
        {
            this.svc = s;
            this.Text = "ZALTAVIO Online";
            this.Icon = Theme.AppIcon();
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Theme.Mist;
            SuspendLayout();
            // Layout is suspended while the whole control tree is built and resumed without a
            // forced layout at the end of the constructor.
            Theme.Dpi(this);
            this.ClientSize = new Size(760, 620);
            this.MinimumSize = new Size(640, 520);
            this.Font = Theme.F(10f);

            Panel head = new Panel { Dock = DockStyle.Top, Height = 74 };
            // The header is painted by hand: a horizontal gradient, the wordmark, then "Online"
            // drawn just right of the width Theme.Wordmark returns.
            head.Paint += delegate (object o, PaintEventArgs e) {
                using (LinearGradientBrush b = new LinearGradientBrush(head.ClientRectangle, Theme.Deep, Color.FromArgb(20, 70, 168), 0f)) e.Graphics.FillRectangle(b, head.ClientRectangle);
                Graphics g = e.Graphics; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                int w = Theme.Wordmark(g, Theme.S(18), Theme.S(15), Theme.S(44));
                TextRenderer.DrawText(g, "Online", Theme.F(12.5f, FontStyle.Bold), new Point(Theme.S(18) + w + Theme.S(3), Theme.S(31)), Theme.Saffron);
            };
            who = new Label { UseMnemonic = false, ForeColor = Color.White, BackColor = Color.Transparent, Font = Theme.F(9.5f), TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Right, Size = new Size(330, 40), Location = new Point(head.Width - 430, 10) };
            LinkLabel signout = new LinkLabel { Text = "Sign out", LinkColor = Color.FromArgb(255, 181, 71), ActiveLinkColor = Color.White, BackColor = Color.Transparent, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Font = Theme.F(9.5f, FontStyle.Bold), Location = new Point(head.Width - 86, 28) };
            signout.LinkClicked += delegate { SignOut(); };
            head.Controls.Add(who); head.Controls.Add(signout);
            // Keeps the user label and sign-out link pinned near the right edge and repaints the
            // gradient for the new width.
            head.Resize += delegate { who.Left = head.Width - who.Width - Theme.S(100); signout.Left = head.Width - signout.Width - Theme.S(20); head.Invalidate(); };

            Panel f = new Panel { Dock = DockStyle.Top, Height = 214, Padding = new Padding(22, 16, 22, 8), BackColor = Theme.Mist };
            Panel inner = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            inner.Paint += delegate (object o, PaintEventArgs e) { using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawRectangle(p, 0, 0, inner.Width - 1, inner.Height - 1); };
            tallyState = new Label { UseMnemonic = false, AutoEllipsis = true, Location = new Point(20, 14), Size = new Size(660, 22), Font = Theme.F(9.5f, FontStyle.Bold), ForeColor = Theme.Mute, Text = "●  Checking Tally…" };
            openName = new Label { UseMnemonic = false, AutoEllipsis = true, Location = new Point(20, 36), Size = new Size(660, 30), Font = Theme.F(14f, FontStyle.Bold), ForeColor = Theme.Ink, Text = "" };
            upload = Theme.Btn("Upload now", Theme.Saffron, Color.FromArgb(29, 19, 0), 170, 44); upload.Location = new Point(20, 72); upload.Font = Theme.F(11f, FontStyle.Bold);
            upload.Click += delegate { StartUpload(); };
            step = new Label { UseMnemonic = false, AutoEllipsis = true, Location = new Point(204, 70), Size = new Size(476, 38), ForeColor = Theme.Text, Text = "Uploads the company that is open in Tally and copies its link." };
            bar = new ProgressBar { Location = new Point(206, 108), Size = new Size(300, 8), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25, Visible = false };
            linkFor = new Label { UseMnemonic = false, AutoEllipsis = true, Location = new Point(20, 126), Size = new Size(660, 18), ForeColor = Theme.Mute, Font = Theme.F(8.5f, FontStyle.Bold), Visible = false };
            lastLink = new TextBox { Location = new Point(20, 146), Size = new Size(520, 28), ReadOnly = true, BackColor = Theme.Mist, Font = Theme.F(10f), Visible = false };
            copyLast = Theme.Btn("Copy link", Theme.Navy, Color.White, 120, 30); copyLast.Location = new Point(552, 144); copyLast.Font = Theme.F(9.5f, FontStyle.Bold); copyLast.Visible = false;
            copyLast.Click += delegate { CopyLink(lastLink.Text, copyLast); };
            inner.Controls.AddRange(new Control[] { tallyState, openName, upload, step, bar, linkFor, lastLink, copyLast });
            // Stretches the panel's labels to the inner width less Theme.S(20) on each side, with
            // a 50-pixel floor. Copy link stays right-aligned, and the link box fills the gap
            // before it.
            inner.Resize += delegate {
                int wd = inner.ClientSize.Width; int pd = Theme.S(20);
                tallyState.Width = openName.Width = linkFor.Width = Math.Max(50, wd - 2 * pd);
                step.Width = Math.Max(50, wd - step.Left - pd);
                copyLast.Left = wd - pd - copyLast.Width; lastLink.Width = Math.Max(50, copyLast.Left - Theme.S(12) - lastLink.Left);
                inner.Invalidate();
            };
            f.Controls.Add(inner);

            Panel listHead = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(24, 10, 24, 0) };
            listHead.Controls.Add(new Label { Text = "Your companies online", Font = Theme.F(12f, FontStyle.Bold), ForeColor = Theme.Ink, AutoSize = true, Location = new Point(22, 8) });
            planLink = new LinkLabel { UseMnemonic = false, AutoSize = true, Location = new Point(24, 34), Font = Theme.F(9f), LinkColor = Theme.Royal, ActiveLinkColor = Theme.Navy, LinkBehavior = LinkBehavior.HoverUnderline, Text = "" };
            // Falls back to the plan page under ApiBase when the service has not supplied a
            // PlanUrl.
            planLink.LinkClicked += delegate { Theme.Open(string.IsNullOrEmpty(svc.PlanUrl) ? svc.Cfg.ApiBase + "/account/plan.php" : svc.PlanUrl); };
            listHead.Controls.Add(planLink);
            count = new Label { AutoSize = false, Size = new Size(200, 24), TextAlign = ContentAlignment.MiddleRight, ForeColor = Theme.Mute, Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(listHead.Width - 224, 12) };
            listHead.Controls.Add(count);
            listHead.Resize += delegate { count.Left = listHead.Width - count.Width - Theme.S(24); };

            list = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22, 4, 22, 10), BackColor = Theme.Mist };
            // Cards are sized by hand because a top-down, non-wrapping FlowLayoutPanel does not
            // stretch its children; Row uses the same width formula.
            list.Resize += delegate { foreach (Control cc in list.Controls) cc.Width = list.ClientSize.Width - Theme.S(48); };

            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = Color.White };
            foot.Paint += delegate (object o, PaintEventArgs e) { using (Pen p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, 0, foot.Width, 0); };
            FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 10, 0), WrapContents = false, BackColor = Color.White };
            autostart = new CheckBox { Text = "Start with Windows", AutoSize = true, Checked = Program.AutoStart, ForeColor = Theme.Text, Margin = new Padding(0, 0, 18, 0) };
            // Writes straight through to Program.AutoStart on every toggle; the checkbox starts
            // from its current value.
            autostart.CheckedChanged += delegate { Program.AutoStart = autostart.Checked; };
            LinkLabel addMenu = Theme.Link("Add menu to Tally"); addMenu.LinkClicked += delegate { using (TdlForm f2 = new TdlForm()) f2.ShowDialog(this); };
            LinkLabel acct = Theme.Link("Open my account"); acct.LinkClicked += delegate { Theme.Open(svc.Cfg.ApiBase + "/account/dashboard.php"); };
            LinkLabel help = Theme.Link("Help (WhatsApp)"); help.LinkClicked += delegate { Theme.Open("https://wa.me/15550100000?text=" + Uri.EscapeDataString("Hello ZALTAVIO, I need help with the ZALTAVIO app.")); };
            foreach (Control c in new Control[] { addMenu, acct, help }) c.Margin = new Padding(0, 3, 18, 0);
            Label ver = new Label { Text = "v" + Api.Version, ForeColor = Theme.Mute, AutoSize = true, Margin = new Padding(0, 3, 0, 0) };
            row.Controls.AddRange(new Control[] { autostart, addMenu, acct, help, ver });
            foot.Controls.Add(row);

            // Docking is resolved from the last-added control backwards: head takes the top, foot
            // the bottom, f and then listHead stack under head, and list fills what is left.
            Controls.Add(list); Controls.Add(listHead); Controls.Add(f); Controls.Add(foot); Controls.Add(head);
            // Changed can be raised from worker threads, so RefreshUi is posted with BeginInvoke.
            // Events before the handle exists are dropped, and Shown covers them with its own
            // refresh.
            this.svc.Changed += delegate { if (this.IsHandleCreated) this.BeginInvoke(new Action(RefreshUi)); };
            tallyTimer = new System.Windows.Forms.Timer { Interval = 4000 };
            tallyTimer.Tick += delegate { CheckTally(); };
            tallyTimer.Start();
            // The first paint gets an immediate refresh and Tally check; the online list is
            // fetched on a pool thread so the window does not block on the network.
            Shown += delegate { RefreshUi(); CheckTally(); ThreadPool.QueueUserWorkItem(delegate { svc.RefreshOnline(); }); };
            FormClosing += delegate (object o, FormClosingEventArgs e) {
                // Only a user close is turned into hide-to-tray; closes for any other reason, or
                // with ReallyClose set, go through.
                if (!ReallyClose && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); Program.Tray.Hint(); }
            };
            ResumeLayout(false);
        }

        /// <summary>
        /// Detects the company open in Tally without blocking the UI. It is skipped while the
        /// window is hidden or an upload runs, so the timer does no work in the tray.
        /// </summary>
        void CheckTally()
        {
            if (!Visible || svc.Busy) return;
            ThreadPool.QueueUserWorkItem(delegate {
                string t; Color col; string key = null, nm = null;
                try
                {
                    // A new engine is built on every check, so each poll asks Tally afresh.
                    TallyEngine en = new TallyEngine(svc.Cfg.TallyHost, svc.Cfg.TallyPort, Path.Combine(AppConfig.LocalDir, "data"), "");
                    TallyCompany co = en.CurrentCompany(null);
                    key = co.Key; nm = co.Name;
                    t = "●  Tally connected  ·  company open in Tally:"; col = Theme.Green;
                }
                catch (TallyException te) { t = "●  " + te.Message; col = Theme.Amber; }
                catch (Exception) { t = "●  Tally is not running (or its port " + svc.Cfg.TallyPort + " is off)"; col = Theme.Amber; }
                try
                {
                    // If the form's handle is gone, BeginInvoke throws; the empty catch drops the
                    // result of this check.
                    this.BeginInvoke(new Action(delegate {
                        if (svc.Busy) return;          /* the upload panel shows progress instead */
                        tallyState.Text = t; tallyState.ForeColor = col;
                        // A change of key, including to or from null, rebuilds everything so the
                        // cards' highlight follows. The same key only updates the upload panel.
                        bool changed = key != openKey; openKey = key; openCo = nm;
                        if (changed) RefreshUi(); else ShowOpenCompany();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Matches by key first; if none matches, it falls back to a trimmed, case-insensitive name
        /// match. For example, "Acme Ltd " online matches "acme ltd" from Tally.
        /// </summary>
        OnlineCompany FindOnline(string key, string name)
        {
            if (key == null) return null;
            OnlineCompany o = svc.Online.Find(delegate(OnlineCompany x) { return x.Key == key; });
            if (o == null && name != null) o = svc.Online.Find(delegate(OnlineCompany x) { return string.Equals((x.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase); });
            return o;
        }

        /* The upload panel always refers to the company open in Tally. */
        void ShowOpenCompany()
        {
            // While an upload runs, RefreshUi owns these labels.
            if (svc.Busy) return;
            openName.Text = openCo ?? "";
            OnlineCompany o = FindOnline(openKey, openCo);
            // After a finished run, step still holds the result message from RefreshUi. It is
            // overwritten only when the run was for a different company than the open one.
            bool finished = svc.State == "done" || svc.State == "error";
            // With no company detected, the link row is hidden and upload disabled. The hint
            // replaces the step text only if no finished result is showing.
            if (openKey == null)
            {
                linkFor.Visible = copyLast.Visible = lastLink.Visible = false;
                if (!finished) { step.Text = "Start Tally and open your company, then click Upload now."; step.ForeColor = Theme.Text; }
                upload.Enabled = false;
                return;
            }
            upload.Enabled = true;
            if (o != null)
            {
                // The header shows the last sync time and the sharing mode of the online copy,
                // e.g. "updated …  ·  link + password" when Protect is "password".
                linkFor.Text = "ONLINE LINK OF  " + openCo.ToUpperInvariant() + "   ·   updated " + Theme.Ago(o.Synced) + "   ·   " + (o.Protect == "password" ? "link + password" : "link only");
                lastLink.Text = o.Url; linkFor.Visible = copyLast.Visible = lastLink.Visible = true;
                if (!finished || !string.Equals(svc.Company, openCo, StringComparison.OrdinalIgnoreCase))
                {
                    step.Text = "Click Upload now to send the latest entries of this company. Its link stays the same."; step.ForeColor = Theme.Text;
                }
            }
            else
            {
                // The link box is also cleared so Copy link has nothing stale to copy.
                linkFor.Visible = copyLast.Visible = lastLink.Visible = false; lastLink.Text = "";
                if (!finished || !string.Equals(svc.Company, openCo, StringComparison.OrdinalIgnoreCase))
                {
                    step.Text = "This company is not online yet – click Upload now to create its link."; step.ForeColor = Theme.Amber;
                }
            }
        }

        /// <summary>
        /// A null argument leaves the choice of company to SyncService; the sharing menu in Row
        /// passes a name instead.
        /// </summary>
        public void StartUpload() { svc.Start(null); }

        void RefreshUi()
        {
            // The header label shows the user name and email on two lines, with empty text for
            // missing values.
            who.Text = (svc.Cfg.UserName ?? "") + "\n" + (svc.Cfg.Email ?? "");
            bool busy = svc.Busy;
            // The button is disabled during an upload so a second run cannot start from here.
            upload.Enabled = !busy; upload.Text = busy ? "Uploading…" : "Upload now";
            bar.Visible = busy;
            if (busy)
            {
                step.Text = svc.StepText; step.ForeColor = Theme.Text;
                tallyState.Text = "●  Uploading…"; tallyState.ForeColor = Theme.Royal;
                // An empty svc.Company leaves the last detected name in place.
                if (svc.Company != "") openName.Text = svc.Company;
                linkFor.Visible = copyLast.Visible = lastLink.Visible = false;
            }
            else
            {
                // After a successful upload, the uploaded company becomes the open one. A null key
                // becomes "" so ShowOpenCompany treats a company as open and keeps upload enabled.
                // A different key from the next CheckTally then triggers a full refresh.
                if (svc.State == "done") { step.Text = svc.Message; step.ForeColor = Theme.Green; if (svc.Company != "") { openCo = svc.Company; if (openKey == null) openKey = ""; } }
                else if (svc.State == "error") { step.Text = svc.Message; step.ForeColor = Theme.Red; }
                ShowOpenCompany();
                // The fresh link from this run overrides what ShowOpenCompany took from
                // svc.Online, which may not list the company yet.
                if (svc.State == "done" && svc.Link != "" && string.Equals(svc.Company, openCo, StringComparison.OrdinalIgnoreCase))
                {
                    lastLink.Text = svc.Link;
                    linkFor.Text = "ONLINE LINK OF  " + openCo.ToUpperInvariant() + "   ·   updated just now";
                    linkFor.Visible = copyLast.Visible = lastLink.Visible = true;
                }
            }
            // The old rows are disposed and the list rebuilt from svc.Online on every refresh;
            // layout is suspended so the rows are not laid out one by one.
            list.SuspendLayout(); while (list.Controls.Count > 0) list.Controls[0].Dispose();
            // Singular or plural follows svc.Max alone, e.g. "3 of 5 companies" or "1 of 1
            // company".
            count.Text = svc.Online.Count + " of " + svc.Max + (svc.Max == 1 ? " company" : " companies");
            if (!string.IsNullOrEmpty(svc.PlanLabel))
            {
                // The action wording follows PlanState: "expired" → Renew now, "trial" → Choose a
                // plan, anything else → Upgrade / renew.
                string act = svc.PlanState == "expired" ? "Renew now" : (svc.PlanState == "trial" ? "Choose a plan" : "Upgrade / renew");
                planLink.Text = "Plan: " + svc.PlanLabel + "   ·   " + act;
                // Only the action words are clickable. With PlanLabel "Pro" and act "Renew now",
                // the text ends in those 9 characters, so the link starts at Length − 9.
                planLink.LinkArea = new LinkArea(planLink.Text.Length - act.Length, act.Length);
                planLink.ForeColor = svc.PlanState == "expired" ? Theme.Red : Theme.Mute;
            }
            // With no companies, a single hint label stands in for the cards.
            if (svc.Online.Count == 0)
                list.Controls.Add(new Label { Text = "No companies online yet.\nOpen your company in Tally and click “Upload now” (or “ZALTAVIO Online” in Tally).", ForeColor = Theme.Mute, Size = new Size(list.ClientSize.Width - Theme.S(48), Theme.S(60)), Padding = new Padding(4, 10, 0, 0) });
            foreach (OnlineCompany c in svc.Online) list.Controls.Add(Row(c));
            list.ResumeLayout();
        }

        /// <summary>
        /// Builds one card for an online company. It is highlighted with a royal border and saffron
        /// bar when it matches the open company by key or by trimmed, case-insensitive name.
        /// </summary>
        Control Row(OnlineCompany c)
        {
            Func<int, int> S = Theme.S;
            // isOpen is captured once; a change of open company needs RefreshUi to rebuild the
            // cards.
            bool isOpen = openKey != null && (c.Key == openKey || string.Equals((c.Name ?? "").Trim(), (openCo ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            Panel p = new Panel { Height = S(74), Width = list.ClientSize.Width - S(48), BackColor = Color.White, Margin = new Padding(0, 0, 0, S(10)) };
            p.Paint += delegate (object o, PaintEventArgs e) { using (Pen pen = new Pen(isOpen ? Theme.Royal : Theme.Line)) e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1); if (isOpen) using (SolidBrush sb = new SolidBrush(Theme.Saffron)) e.Graphics.FillRectangle(sb, 0, 0, S(4), p.Height); };
            Label name = new Label { UseMnemonic = false, Text = c.Name, Font = Theme.F(11f, FontStyle.Bold), ForeColor = Theme.Ink, Location = new Point(S(16), S(12)), Size = new Size(S(300), S(24)), AutoEllipsis = true };
            string prot = c.Protect == "password" ? "Link + password" : "Link only";
            Label info = new Label { UseMnemonic = false, Text = (isOpen ? "Open in Tally  ·  " : "") + "Updated " + Theme.Ago(c.Synced) + "  ·  " + c.Vouchers.ToString("N0") + " vouchers  ·  " + prot, ForeColor = isOpen ? Theme.Royal : Theme.Mute, Font = Theme.F(9f), Location = new Point(S(16), S(40)), Size = new Size(S(330), S(20)), AutoEllipsis = true };
            Button copy = Theme.Btn("Copy link", Theme.Navy, Color.White, S(96), S(32)); copy.Font = Theme.F(9f, FontStyle.Bold);
            Button open = Theme.Btn("Open", Color.White, Theme.Navy, S(64), S(32)); open.Font = Theme.F(9f, FontStyle.Bold);
            Button more = Theme.Btn("•••", Color.White, Theme.Navy, S(44), S(32)); more.Font = Theme.F(9f, FontStyle.Bold);
            foreach (Button b in new[] { copy, open, more }) b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Buttons are placed from the right edge and centred vertically. At width 600 with an
            // identity S, More sits at 540, Open at 468 and Copy at 364, and the text labels get
            // max(S(120), 340) = 340.
            Action place = delegate { int by = (p.Height - more.Height) / 2; more.Location = new Point(p.Width - S(60), by); open.Location = new Point(p.Width - S(132), by); copy.Location = new Point(p.Width - S(236), by); info.Width = name.Width = Math.Max(S(120), p.Width - S(260)); };
            p.Resize += delegate { place(); }; place();
            copy.Click += delegate { CopyLink(c.Url, copy); };
            open.Click += delegate { Theme.Open(c.Url); };
            ContextMenuStrip menu = new ContextMenuStrip();
            // A changed sharing setting only takes effect on upload, so the user is offered an
            // immediate upload of this company by name.
            menu.Items.Add("Sharing: link only / password…", null, delegate { using (CompanyForm cf = new CompanyForm(svc.Cfg, c.Key, c.Name)) { if (cf.ShowDialog(this) == DialogResult.OK) if (MessageBox.Show(this, "Upload " + c.Name + " again now so the new setting applies?\n(Open this company in Tally first.)", "ZALTAVIO Online", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) svc.Start(c.Name); } });
            menu.Items.Add("Remove from ZALTAVIO Online…", null, delegate {
                if (MessageBox.Show(this, "Remove " + c.Name + " from ZALTAVIO Online?\nIts link will stop working. You can upload it again later.", "ZALTAVIO Online", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Removal runs on a pool thread. Only a failure comes back here, as a message box
                // posted to the UI thread.
                ThreadPool.QueueUserWorkItem(delegate { try { svc.Remove(c.Key); } catch (Exception ex) { this.BeginInvoke(new Action(delegate { MessageBox.Show(this, ex.Message, "ZALTAVIO Online", MessageBoxButtons.OK, MessageBoxIcon.Error); })); } });
            });
            more.Click += delegate { menu.Show(more, new Point(0, more.Height)); };
            // The context menu is not a child control, so it is disposed along with the card when
            // RefreshUi clears the list.
            p.Disposed += delegate { menu.Dispose(); };
            p.Controls.AddRange(new Control[] { name, info, copy, open, more });
            return p;
        }

        /// <summary>
        /// Static so both the upload panel and the cards can use it. Empty URLs are ignored, and a
        /// clipboard failure returns quietly without the confirmation.
        /// </summary>
        public static void CopyLink(string url, Button b)
        {
            if (string.IsNullOrEmpty(url)) return;
            try { Clipboard.SetText(url); } catch { return; }
            // The button shows "Copied ✓" for 1.6 seconds. A one-shot timer restores the captured
            // text and disposes itself in its first tick.
            if (b != null) { string t = b.Text; b.Text = "Copied ✓"; System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer { Interval = 1600 }; tm.Tick += delegate { b.Text = t; tm.Dispose(); }; tm.Start(); }
        }

        void SignOut()
        {
            // Declining the prompt leaves everything as it was.
            if (MessageBox.Show(this, "Sign out of ZALTAVIO Online on this PC?\nYour companies stay online.", "ZALTAVIO Online", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The server logout runs in the background, but the local token is cleared right away,
            // so signing out works even when the service cannot be reached; the logout carries a
            // copy of the token it ends.
            Api ending = new Api(new AppConfig { ApiBase = svc.Cfg.ApiBase, TokenEnc = svc.Cfg.TokenEnc });
            ThreadPool.QueueUserWorkItem(delegate { ending.Logout(); });
            svc.Cfg.TokenEnc = ""; svc.Cfg.Save();
            this.Hide();
            // The login dialog is modal, with the main window hidden. Any result other than OK
            // ends the program; success shows the window again and refreshes it for the new
            // account.
            using (LoginForm lf = new LoginForm(svc)) { if (lf.ShowDialog() != DialogResult.OK) { Program.Exit(); return; } }
            Show(); RefreshUi();
        }
    }
}
