/*
 * Shows a borderless launch window with a looping loading bar that closes after a set time or on
 * click, and a notification-area icon whose menu and balloon tips follow a sync service. Splash
 * advances a shared position field on a 16 ms timer and repaints, and OnPaint reads that field to
 * place the moving bar segment. Tray subscribes to the service's Finished and Changed events and
 * rebuilds its menu every time the menu opens, so labels and enabled states match the current
 * service state. Menu items and icon clicks call Program.ShowMain, svc.Start and Program.Exit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Zaltavio
{
    /// <summary>Always-on-top launch screen that closes itself after the given time or on click.</summary>
    public class Splash : Form
    {
        /// <summary>
        /// Fraction of the bar width where the moving segment starts. It runs from -0.4 to just
        /// past 1, so the segment slides in from the left and out past the right edge before
        /// wrapping.
        /// </summary>
        private float pos = -0.4f;

        public Splash(int ms)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            Icon = Theme.AppIcon();
            Text = "ZALTAVIO Online";
            DoubleBuffered = true;
            ClientSize = new Size(Theme.S(520), Theme.S(300));

            Timer anim = new Timer { Interval = 16 };
            // Each tick adds 0.025, so one sweep from -0.4 past 1 takes 57 ticks, about 0.9 s at
            // the nominal 16 ms interval.
            anim.Tick += (o, e) => { pos += 0.025f; if (pos > 1f) pos = -0.4f; Invalidate(); };
            anim.Start();
            Timer end = new Timer { Interval = ms };
            // Both timers are stopped before closing, by time or by click, so that neither one
            // fires again on a closed form.
            end.Tick += (o, e) => { end.Stop(); anim.Stop(); Close(); };
            end.Start();
            Click += (o, e) => { end.Stop(); anim.Stop(); Close(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Func<int, int> S = Theme.S;
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            // Draws the background gradient first, then two translucent circles that overhang the
            // corners, then text over them.
            using (LinearGradientBrush lb = new LinearGradientBrush(r, Theme.Deep,
                Color.FromArgb(20, 70, 168), 35f))
                g.FillRectangle(lb, r);
            using (SolidBrush cb = new SolidBrush(Color.FromArgb(28, 79, 163, 255)))
            {
                g.FillEllipse(cb, r.Width - S(220), -S(120), S(360), S(360));
                g.FillEllipse(cb, -S(140), r.Height - S(120), S(280), S(280));
            }

            TextFormatFlags cf = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding;
            int h = S(92);
            // Derives the width from the height at a fixed ratio so the mark can be centred. If
            // S(92) returns 92, w = (int)(92 * 668 / 164) = 374.
            int w = (int)(h * 668.0 / 164.0);
            Theme.Wordmark(g, (r.Width - w) / 2, S(50), h);
            TextRenderer.DrawText(g, "O N L I N E", Theme.F(13f, FontStyle.Bold),
                new Rectangle(0, S(150), r.Width, S(28)), Theme.Saffron, cf);
            TextRenderer.DrawText(g, "Your Tally reports on every phone and PC",
                Theme.F(10f, FontStyle.Regular), new Rectangle(0, S(190), r.Width, S(24)),
                Color.FromArgb(201, 215, 242), cf);

            // loading bar
            int barW = S(220), barX = (r.Width - barW) / 2, barY = S(240);
            using (SolidBrush track = new SolidBrush(Color.FromArgb(50, 255, 255, 255)))
                g.FillRectangle(track, barX, barY, barW, S(4));
            // segX can fall left of the track when pos is negative. For example, with barW 220 and
            // pos -0.2, segX is barX - 44 and the segment is 88 wide. Intersecting with the track
            // then leaves 44 px visible.
            int segW = (int)(pos * barW), segX = barX + segW, segMax = (int)(barW * 0.4f);
            Rectangle seg = Rectangle.Intersect(new Rectangle(segX, barY, segMax, S(4)),
                new Rectangle(barX, barY, barW, S(4)));
            // When pos is -0.4 the segment ends exactly at barX, so the intersection is empty and
            // nothing is drawn.
            if (seg.Width > 0)
                using (LinearGradientBrush bb = new LinearGradientBrush(
                    new Rectangle(segX - 1, barY, segMax + 2, S(4)),
                    Color.FromArgb(79, 163, 255), Theme.Saffron, 0f))
                    g.FillRectangle(bb, seg);
            TextRenderer.DrawText(g, "v" + Api.Version + "  ·  zaltavio.example", Theme.F(8.5f, FontStyle.Regular),
                new Rectangle(0, r.Height - S(30), r.Width, S(20)),
                Color.FromArgb(150, 175, 220), cf);

            using (Pen p = new Pen(Color.FromArgb(60, 255, 255, 255)))
                g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);
        }
    }

    /// <summary>Tray icon + right-click menu so the app keeps working while the window is closed.</summary>
    public class Tray : IDisposable
    {
        private readonly NotifyIcon icon;
        private readonly SyncService svc;
        /// <summary>
        /// This is a factory rather than a form reference, so each handler reads the main form as
        /// it is at the time the event fires.
        /// </summary>
        private readonly Func<MainForm> main;
        /// <summary>
        /// Set by the first Hint call so the "still running" balloon appears at most once per Tray
        /// instance.
        /// </summary>
        private bool hinted;

        public Tray(SyncService s, Func<MainForm> mainForm)
        {
            svc = s;
            main = mainForm;
            icon = new NotifyIcon { Icon = Theme.AppIcon(), Text = "ZALTAVIO Online", Visible = true };
            ContextMenuStrip menu = new ContextMenuStrip();
            // The menu is rebuilt just before it shows, so the Busy label, the enabled state and
            // the link list are never stale.
            menu.Opening += (o, e) => Build(menu);
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += (o, e) => Program.ShowMain();
            icon.BalloonTipClicked += (o, e) => Program.ShowMain();

            svc.Finished += (company, link) => Program.OnUi(delegate
            {
                // A clipboard failure is ignored so the balloon still appears.
                try { Clipboard.SetText(link); } catch { }
                icon.ShowBalloonTip(5000, "Link copied ✓",
                    company + " is uploaded. Paste the link anywhere to share.", ToolTipIcon.Info);
            });
            svc.Changed += () => Program.OnUi(delegate
            {
                icon.Text = svc.Busy ? "ZALTAVIO Online – uploading…" : "ZALTAVIO Online";
                // The error balloon is shown only while the main window is hidden.
                if (svc.State == "error" && !main().Visible)
                    icon.ShowBalloonTip(6000, "Upload did not finish", svc.Message, ToolTipIcon.Warning);
            });
        }

        void Build(ContextMenuStrip m)
        {
            m.Items.Clear();
            m.Items.Add(new ToolStripMenuItem("Open ZALTAVIO Online", null, (o, e) => Program.ShowMain())
            { Font = Theme.F(9f, FontStyle.Bold) });
            ToolStripMenuItem up = new ToolStripMenuItem(svc.Busy ? "Uploading…" : "Upload now (open company)",
                null, (o, e) => svc.Start(null))
            { Enabled = !svc.Busy && svc.Cfg.LoggedIn };
            m.Items.Add(up);
            // The "Copy link" submenu is left out entirely when there are no online companies.
            if (svc.Online.Count > 0)
            {
                ToolStripMenuItem copy = new ToolStripMenuItem("Copy link");
                foreach (OnlineCompany oc in svc.Online)
                {
                    // The URL is copied into a local variable so that each menu item's handler
                    // keeps its own link; && shows the name's & as written, not as a mnemonic.
                    string url = oc.Url;
                    copy.DropDownItems.Add(oc.Name.Replace("&", "&&"), null, (o, e) =>
                    {
                        try { Clipboard.SetText(url); } catch { }
                    });
                }
                m.Items.Add(copy);
            }
            m.Items.Add("Open my account (website)", null,
                (o, e) => Theme.Open(svc.Cfg.ApiBase + "/account/dashboard.php"));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add("Exit", null, (o, e) => Program.Exit());
        }

        public void Hint()
        {
            if (hinted) return;
            hinted = true;
            icon.ShowBalloonTip(4000, "ZALTAVIO Online is still running",
                "It waits here for the ZALTAVIO Online menu in Tally. Right-click this icon for options.",
                ToolTipIcon.Info);
        }

        public void Dispose()
        {
            // Visible is cleared before Dispose so the icon leaves the notification area at once.
            icon.Visible = false;
            icon.Dispose();
        }
    }
}
