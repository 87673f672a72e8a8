using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Zaltavio
{
    /// <summary>Colours, fonts, sizes and small controls shared by every window (the palette of the local page).</summary>
    public static class Theme
    {
        public static readonly Color Deep = ColorTranslator.FromHtml("#071A49");
        public static readonly Color Navy = ColorTranslator.FromHtml("#0B2463");
        public static readonly Color Royal = ColorTranslator.FromHtml("#1463D8");
        public static readonly Color Saffron = ColorTranslator.FromHtml("#F59A1B");
        public static readonly Color Ink = ColorTranslator.FromHtml("#0F1B33");
        public static readonly Color Text = ColorTranslator.FromHtml("#33415A");
        public static readonly Color Mute = ColorTranslator.FromHtml("#64738C");
        public static readonly Color Mist = ColorTranslator.FromHtml("#F5F8FC");
        public static readonly Color Line = ColorTranslator.FromHtml("#CFDAEA");
        public static readonly Color Green = ColorTranslator.FromHtml("#0E9F6E");
        public static readonly Color Amber = ColorTranslator.FromHtml("#B54708");
        public static readonly Color Red = ColorTranslator.FromHtml("#B42318");
        static readonly Color Sky = ColorTranslator.FromHtml("#4FA3FF");

        static float dpi;
        static Icon icon;

        static float ScreenDpi
        {
            get
            {
                if (dpi == 0)
                {
                    try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX; } catch { }
                    if (dpi <= 0) dpi = 96;
                }
                return dpi;
            }
        }

        /// <summary>A 96-dpi length scaled to the screen's dpi.</summary>
        public static int S(int v) { return (int)Math.Round(v * ScreenDpi / 96f); }

        /// <summary>Has the form scale its 96-dpi layout to the screen's dpi when it loads.</summary>
        public static void Dpi(Form f)
        {
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.AutoScaleMode = AutoScaleMode.Dpi;
        }

        public static Font F(float size) { return F(size, FontStyle.Regular); }
        public static Font F(float size, FontStyle style) { return new Font("Segoe UI", size, style); }

        /// <summary>Window and tray icon: a plain Navy square, the placeholder for the app's art.</summary>
        public static Icon AppIcon()
        {
            if (icon == null)
                using (var b = new Bitmap(32, 32))
                {
                    using (var g = Graphics.FromImage(b)) g.Clear(Navy);
                    icon = Icon.FromHandle(b.GetHicon());
                }
            return icon;
        }

        /// <summary>Draws the ZALTAVIO wordmark in the box at x, y of height h; returns its width (h × 668 / 164).</summary>
        public static int Wordmark(Graphics g, int x, int y, int h)
        {
            int w = (int)(h * 668.0 / 164.0);
            using (var f = new Font("Segoe UI", h * 0.6f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                var flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
                Size a = TextRenderer.MeasureText(g, "ZALTA", f, Size.Empty, flags);
                Size b = TextRenderer.MeasureText(g, "VIO", f, Size.Empty, flags);
                int left = x + Math.Max(0, (w - a.Width - b.Width) / 2), top = y + (h - a.Height) / 2;
                TextRenderer.DrawText(g, "ZALTA", f, new Point(left, top), Sky, flags);
                TextRenderer.DrawText(g, "VIO", f, new Point(left + a.Width, top), Saffron, flags);
            }
            return w;
        }

        /// <summary>A flat button of the given colours and 96-dpi size.</summary>
        public static Button Btn(string text, Color back, Color fore, int w, int h)
        {
            var b = new Button { Text = text, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Size = new Size(w, h), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = back == Color.White ? Line : back;
            b.FlatAppearance.BorderSize = 1;
            return b;
        }

        public static LinkLabel Link(string text)
        {
            return new LinkLabel { Text = text, AutoSize = true, LinkColor = Royal, ActiveLinkColor = Navy, LinkBehavior = LinkBehavior.HoverUnderline };
        }

        /// <summary>Opens the address in the default browser; a failure to start one is ignored.</summary>
        public static void Open(string url)
        {
            try { Process.Start(url); } catch { }
        }

        /// <summary>How long ago an ISO-8601 time was: "just now", "5 min ago", "3 h ago", "2 days ago"; "" when unreadable.</summary>
        public static string Ago(string synced)
        {
            DateTime t;
            if (string.IsNullOrEmpty(synced) || !DateTime.TryParse(synced, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return "";
            TimeSpan d = DateTime.UtcNow - t;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalHours < 1) return (int)d.TotalMinutes + " min ago";
            if (d.TotalDays < 1) return (int)d.TotalHours + " h ago";
            int days = (int)d.TotalDays;
            return days + (days == 1 ? " day ago" : " days ago");
        }
    }
}
