/*
 * Starts the desktop app. The first argument can select a headless test mode; otherwise a per-user
 * named mutex keeps a single instance, and a second launch asks the running one to show its window
 * over its local HTTP port. The first instance writes the embedded add-on file, shows the splash
 * and the login as needed, then creates the main form, tray icon and local server. It runs a
 * message loop with no main form, so only Exit ends the process. Worker threads reach the UI only
 * through OnUi, which posts to a hidden control created on the main thread.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Reflection;
using System.Net;

namespace Zaltavio
{
    public static class Program
    {
        public static SyncService Svc;
        public static Tray Tray;
        static MainForm main;
        static Control ui;     // lives on the main thread; Invoke target
        static Mutex mutex;
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }

        [STAThread]
        public static int Main(string[] args)
        {
            // Only the first argument is checked, ignoring case; with no arguments the app starts
            // normally and shows its window.
            string a0 = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (a0 == "/test") return TestMode(args);
            bool minimized = a0 == "/minimized";

            var cfg = AppConfig.Load();
            // One copy only: a second launch simply shows the existing window.
            bool first;
            // The user name in the mutex name gives each Windows user their own instance. first is
            // false when another process already owns the mutex.
            mutex = new Mutex(true, "ZALTAVIO-Online-App-" + Environment.UserName, out first);
            if (!first)
            {
                try
                {
                    // Clearing the proxy sends the request straight to loopback. If the running
                    // instance does not answer, the error is ignored and this launch still exits.
                    using (var w = new WebClient()) { w.Proxy = null; w.DownloadString("http://127.0.0.1:" + cfg.LocalPort + "/show"); }
                }
                catch { }
                return 0;
            }
            try { if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs on every start, before the splash and the login prompt.
            WriteTdlFiles();

            // The opening animation (skipped when starting minimized with Windows)
            if (!minimized)
            {
                try { using (var splash = new Splash(1400)) splash.ShowDialog(); } catch { }
            }

            Svc = new SyncService(cfg);
            ui = new Control();            // handle on the main thread → BeginInvoke target
            // CreateControl makes the handle exist now; until it does, OnUi drops calls.
            ui.CreateControl();

            if (!cfg.LoggedIn)
            {
                // Cancelling the login ends the app. After a login the window is shown even if the
                // app was started minimized.
                using (var lf = new LoginForm(Svc)) { if (lf.ShowDialog() != DialogResult.OK) return 0; }
                minimized = false;
            }

            main = new MainForm(Svc);
            // The tray gets a delegate instead of the form, so it reads the main field whenever it
            // needs it.
            Tray = new Tray(Svc, () => main);
            var server = new LocalServer(Svc, cfg.LocalPort);
            server.ShowWindow = () => ShowMain();
            // A failed Start only shows a warning; the app keeps running without its local port.
            if (!server.Start())
            {
                MessageBox.Show("ZALTAVIO Online could not open its local port " + cfg.LocalPort +
                    ". The Tally menu will not work until this is fixed (close any other copy of the app and start it again).",
                    "ZALTAVIO Online", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // The app opens its window when it starts, unless it was started minimized at login
            // (then it stays in the tray).
            if (!minimized) main.Show();
            // Runs until Application.Exit, which Exit calls; then the tray icon is disposed.
            Application.Run();
            Tray.Dispose();
            // Keeps the mutex referenced until here so it is not collected while the app runs.
            GC.KeepAlive(mutex);
            return 0;
        }

        // --- from worker threads ---
        public static void OnUi(Action a)
        {
            // BeginInvoke queues the action without waiting. Calls made before the handle exists,
            // or after it is gone, are dropped silently.
            try { if (ui != null && ui.IsHandleCreated) ui.BeginInvoke(a); } catch { }
        }
        public static void ShowMain()
        {
            OnUi(delegate
            {
                // If the session has ended, the login dialog runs first, and cancelling it leaves
                // the window hidden.
                if (!Svc.Cfg.LoggedIn)
                {
                    using (var lf = new LoginForm(Svc)) { if (lf.ShowDialog() != DialogResult.OK) return; }
                }
                main.Show();
                // The window is restored from minimized before it is activated and brought
                // forward.
                if (main.WindowState == FormWindowState.Minimized) main.WindowState = FormWindowState.Normal;
                main.Activate();
                main.BringToFront();
            });
        }
        public static void Exit()
        {
            // Asks only while an upload is running, and any answer but Yes cancels the exit.
            if (Svc != null && Svc.Busy &&
                MessageBox.Show("An upload is running. Exit anyway?", "ZALTAVIO Online",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Sets ReallyClose before Close, then ends the message loop started in Main.
            if (main != null) { main.ReallyClose = true; main.Close(); }
            Application.Exit();
        }

        // --- run at Windows login ---
        static void SetAutoStart(string exe, bool on)
        {
            try
            {
                // Uses the current user's Run key and creates it if it is missing. The stored
                // command quotes the exe path and adds /minimized, which Main reads to skip the
                // splash and the window. Deleting a value that is not there is not an error, and
                // all registry errors are ignored.
                using (var k = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on) k.SetValue("ZALTAVIO Online", "\"" + exe + "\" /minimized");
                    else k.DeleteValue("ZALTAVIO Online", false);
                }
            }
            catch { }
        }
        public static bool AutoStart
        {
            // True only when the value exists; its path is not compared with this exe.
            get { try { using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue("ZALTAVIO Online") != null; } catch { return false; } }
            set { SetAutoStart(ExePath, value); }
        }

        // The Tally add-on folder (local app data\ZALTAVIO\Tally menu)
        public static string TdlPath(string name) { return Path.Combine(AppConfig.LocalDir, "Tally menu", name); }
        // Writes the embedded add-on into that folder when it is missing or changed
        static void WriteTdlFiles()
        {
            foreach (var old in new[] { "ZALTAVIO.tdl", "ZALTAVIO-AskOnClose.tdl" })   // old names, so Tally does not list twice
                try { var stale = TdlPath(old); if (File.Exists(stale)) File.Delete(stale); } catch { }
            foreach (var name in new[] { "ZALTAVIO-Tally-Online.tdl" })
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(TdlPath(name)));
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                    using (var ms = new MemoryStream())
                    {
                        // A missing resource skips that name; continue inside the using blocks
                        // still disposes both streams.
                        if (s == null) continue;
                        s.CopyTo(ms);
                        var path = TdlPath(name); var bytes = ms.ToArray();
                        // The full byte compare catches a changed add-on of the same size, which
                        // the length check alone misses.
                        if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length || !SyncService.Same(File.ReadAllBytes(path), bytes)) File.WriteAllBytes(path, bytes);
                    }
                }
                catch { }
            }
        }

        // Headless end-to-end test (no GUI): "ZALTAVIO-Tally-Online.exe /test <url> <email> <password> <tallyport>"
        static int TestMode(string[] args)
        {
            try
            {
                // Arguments are used by position: base URL, email, password, port. Too few
                // arguments or a bad port throw here, and the method returns 1.
                var cfg = new AppConfig { ApiBase = args[1], TallyPort = int.Parse(args[4]) };
                var svc = new SyncService(cfg);
                var login = svc.Api.Login(args[2], args[3]);
                cfg.Token = Api.Str(login, "token");
                // When the token could not be protected and read back, TokenEnc is cleared and the
                // output reports "NOT stored".
                if (!cfg.LoggedIn) cfg.TokenEnc = "";   // this test environment cannot protect the token with DPAPI
                Console.WriteLine("login ok, token " + (cfg.LoggedIn ? "stored (DPAPI)" : "NOT stored"));
                svc.RefreshOnline();
                // Two syncs run back to back, each waited for by polling Busy every 100 ms. If a
                // round does not end in "done", the log is printed and 2 is returned.
                for (int round = 1; round <= 2; round++)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    svc.Start(null);                       // current company
                    while (svc.Busy) Thread.Sleep(100);
                    Console.WriteLine("round " + round + ": " + svc.State + " in " + sw.ElapsedMilliseconds + " ms - " + svc.Message + " | " + svc.Link);
                    if (svc.State != "done") { lock (svc.LogLines) foreach (var l in svc.LogLines) Console.WriteLine("  " + l); return 2; }
                }
                Console.WriteLine("online companies: " + svc.Online.Count);
                return 0;
            }
            catch (Exception ex) { Console.WriteLine("TEST ERROR: " + ex); return 1; }
        }
    }
}
