using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Aldeto
{
    sealed class AldetoMainForm : Form
    {
        WebView2 _web;
        NotifyIcon _tray;
        IntPtr _client = IntPtr.Zero;
        IntPtr _job = IntPtr.Zero;
        bool _busy, _integrityOk;
        CancellationTokenSource _updateCts; // non-null while the updater thread runs
        volatile bool _updateLive;          // true while the launch-time update thread runs
        volatile bool _updateDoneHidden;    // a finished download happened while to tray
        volatile bool _pipelineLive;        // one pipeline task at a time (retry guard)
        volatile bool _repairTried;         // one in-session remote re-fetch per failure
        readonly string _dataDir, _clientDir, _exePath, _dxPath, _manifest, _sig;
        // id, label, path, dev-only
        readonly (string id, string label, string path, bool dev)[] _clients;
        const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x2;
        // Taskbar icon: both the WM_SETICON icons and the window class icons are set explicitly.
        const uint WM_SETICON = 0x80;
        const int ICON_SMALL = 0, ICON_BIG = 1, GCLP_HICON = -14, GCLP_HICONSM = -34;
        // test mode: drive the pipeline + first launch without any UI interaction
        bool _autoPlay;
        const int DesignW = 630, DesignH = 351; // UI design size - the window frame AND the web view share this base

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern int SendMessage(IntPtr h, int m, int w, int l);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int a, ref int v, int s);
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern IntPtr SendIconMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")] static extern IntPtr SetClassLongPtr(IntPtr hWnd, int index, IntPtr value);

        // The runtime's own folder is authoritative; the source tree is only found relative to the exe.
        readonly string _baseDir = AppContext.BaseDirectory.TrimEnd('\\');
        readonly SecureHttp.PauseGate _pause = new SecureHttp.PauseGate();

        string _selectedClient = "ogl";
        string _webUrl = "https://game.example", _discordUrl = "https://discord.gg/EXAMPLE", _instaUrl = "", _facebookUrl = "", _tiktokUrl = "https://www.tiktok.com/@example",
               _whatsappChannelUrl = "https://whatsapp.com/channel/EXAMPLE",
               _whatsappCommunityUrl = "https://chat.whatsapp.com/EXAMPLE1",
               _whatsappCommunity2Url = "https://chat.whatsapp.com/EXAMPLE2",
               _newsUrl = "https://update.game.example/news.json";

        // Multiple sources, tried in order (update.url may override):
        static readonly string[] DefaultUpdateUrls = new[] {
            "https://update.game.example/",
            "https://www.game.example/update/",
        };

        double _designZoom = 1.0;

        public AldetoMainForm(bool autoPlay = false)
        {
            _autoPlay = autoPlay;
            _dataDir = ResolveDataDirectory();
            Directory.CreateDirectory(_dataDir);
            _clientDir = Path.Combine(_dataDir, "client");
            Directory.CreateDirectory(_clientDir);
            _exePath = Path.Combine(_clientDir, "Aldeto.exe");
            _dxPath = Path.Combine(_clientDir, "Aldeto_DX.exe");
            _manifest = Path.Combine(_dataDir, "manifest.bin");
            _sig = Path.Combine(_dataDir, "manifest.sig");
            LoadConfig();

            _clients = new[]
            {
                ("ogl", "OpenGL", _exePath, false),
                ("dx", "DirectX", _dxPath, false),
            };
            // If the chosen id is not in the list, or its executable is missing, the first
            // installed client is picked. If none is installed, FirstOrDefault yields a default
            // tuple whose id is null, so it falls back to the first entry.
            if (!_clients.Any(c => c.id == _selectedClient) ||
                !File.Exists(_clients.First(c => c.id == _selectedClient).path))
                _selectedClient = _clients.FirstOrDefault(c => File.Exists(c.path)).id ??
                                  _clients.First().id;

            // Design-size frameless shell: the window frame and the whole web UI share one 630x351
            // coordinate system. The WebView is docked to fill the client area and its ZoomFactor
            // follows the window scale.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
#if MONO
            ApplyDesignScale(96); // Mono WinForms has no DeviceDpi
#else
            ApplyDesignScale(DeviceDpi);
#endif
            ShowInTaskbar = true;
            BackColor = Color.FromArgb(14, 14, 16);
            Text = IsDev ? "Aldeto Online — DEV" : "Aldeto Online";
            ShowIcon = true;
            // Taskbar / Alt-Tab use the executable icon resource first; the loose icon files are
            // fallbacks.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            if (Icon == null)
            {
                try { Icon = new Icon(Path.Combine(_baseDir, "assets", "icon.ico"), new Size(48, 48)); } catch { }
            }
            if (Icon == null)
            {
                try { Icon = new Icon(Path.Combine(_baseDir, "icon.ico"), new Size(48, 48)); } catch { }
            }
            // Asserting ICON_BIG / ICON_SMALL with a native handle is what lets the taskbar button show
            // the .ico instead of falling back to the generic blank window icon.
            if (Icon != null)
            {
                // Both the message icons and the class icons are set, because the taskbar and
                // Alt-Tab read the icon from different places.
                SendIconMessage(Handle, WM_SETICON, (IntPtr)ICON_BIG, Icon.Handle);
                SendIconMessage(Handle, WM_SETICON, (IntPtr)ICON_SMALL, Icon.Handle);
                SetClassLongPtr(Handle, GCLP_HICON, Icon.Handle);
                SetClassLongPtr(Handle, GCLP_HICONSM, Icon.Handle);
            }
            // Rounded corners on the borderless window.
            int pref = 2; // DWMWCP_ROUND
            // The attribute value is a 4-byte int. On Windows versions without this attribute the
            // call fails and is ignored, and the corners stay square.
            DwmSetWindowAttribute(Handle, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref pref, 4);

            _web = new WebView2 { Dock = DockStyle.Fill, ZoomFactor = _designZoom };
            Controls.Add(_web);
            _tray = new NotifyIcon { Visible = false, Icon = Icon ?? SystemIcons.Application, Text = TrayText("Aldeto Online") };
            _tray.DoubleClick += (_, _) => Restore();
            _tray.BalloonTipClicked += (_, _) => Restore();
            var tm = new ContextMenuStrip();
            tm.Items.Add("Open", null, (_, _) => Restore());
            tm.Items.Add("Exit", null, (_, _) => Close());
            _tray.ContextMenuStrip = tm;
            Load += OnLoad;
            FormClosing += OnFormClosing;
        }

        // NotifyIcon.Text is capped at 63 chars; truncate rather than throw.
        static string TrayText(string s) => s.Length > 63 ? s.Substring(0, 60) + "..." : s;
        static bool IsDev => false;

        /// Locates the live client folder: beside the launcher in dev (source-tree layout), or under
        /// LocalApplicationData otherwise.
        string ResolveDataDirectory()
        {
            string devClient = Path.Combine(_baseDir, "client");
            // The existence of a client folder beside the exe selects the source-tree layout;
            // otherwise the per-user application data folder is used.
            return Directory.Exists(devClient) ? _baseDir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldetoOnline");
        }

        void LoadConfig()
        {
            try
            {
                // links.cfg (optional) sits next to the launcher.
                string link = Path.Combine(_baseDir, "links.cfg");
                if (File.Exists(link))
                {
                    var lines = File.ReadAllLines(link);
                    // Each line overrides one link by position; a blank line keeps the default, so
                    // a later link can be set without touching the earlier ones.
                    if (lines.Length > 0 && lines[0].Trim().Length > 0) _webUrl = lines[0].Trim();
                    if (lines.Length > 1 && lines[1].Trim().Length > 0) _discordUrl = lines[1].Trim();
                    if (lines.Length > 2 && lines[2].Trim().Length > 0) _instaUrl = lines[2].Trim();
                    if (lines.Length > 3 && lines[3].Trim().Length > 0) _facebookUrl = lines[3].Trim();
                    if (lines.Length > 4 && lines[4].Trim().Length > 0) _tiktokUrl = lines[4].Trim();
                    if (lines.Length > 5 && lines[5].Trim().Length > 0) _whatsappChannelUrl = lines[5].Trim();
                    if (lines.Length > 6 && lines[6].Trim().Length > 0) _whatsappCommunityUrl = lines[6].Trim();
                    if (lines.Length > 7 && lines[7].Trim().Length > 0) _whatsappCommunity2Url = lines[7].Trim();
                }
                // news.url (optional): news-feed URL override
                string newsFile = Path.Combine(_baseDir, "news.url");
                // An override is used only if it is https, or http to a loopback host; anything
                // else leaves the default feed.
                if (File.Exists(newsFile)) { string url = File.ReadAllText(newsFile).Trim(); if (IsSecureUrl(url)) _newsUrl = url; }
            } catch { }
        }

        static bool IsSecureUrl(string u)
        {
            if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return true;
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                // Plain http is accepted only for loopback hosts. A malformed URL throws inside
                // Uri and counts as not secure.
                try { string h = new Uri(u).Host; return h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h == "127.0.0.1" || h == "::1"; }
                catch { return false; }
            }
            return false;
        }

        List<string> LoadUpdateUrls()
        {
            var list = new List<string>();
            try
            {
                string f = Path.Combine(_baseDir, "update.url");
                if (File.Exists(f))
                    foreach (string raw in File.ReadAllLines(f)) { string l = raw.Trim(); if (IsSecureUrl(l)) list.Add(l); }
            }
            catch { }
            // If the file is missing, unreadable or has no secure line, the built-in sources are
            // used in order.
            if (list.Count == 0) list.AddRange(DefaultUpdateUrls);
            return list;
        }

        async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                string runtime = FindRuntime();
                Log("FindRuntime=" + (runtime ?? "null"));
                await InitWebViewWithRetry(runtime);
                _web.CoreWebView2.Settings.IsWebMessageEnabled = true;
                _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                // Pop-ups never open inside the launcher; their URL goes through OpenUrl, which
                // accepts only http and https.
                _web.CoreWebView2.NewWindowRequested += (_, ev) => { ev.Handled = true; if (!string.IsNullOrEmpty(ev.Uri)) OpenUrl(ev.Uri); };
                // Links, clients and the update pipeline start only after the page has loaded,
                // because they call window.__ functions defined by it. Every successful navigation
                // triggers this, and _pipelineLive keeps it to a single pipeline run.
                _web.CoreWebView2.NavigationCompleted += (_, ev) => { Log("NAV " + (ev.IsSuccess ? "ok" : "fail " + ev.WebErrorStatus)); if (ev.IsSuccess) { PushLinks(); RunStartupPipeline(); } };
                // The web UI is written out on every start, so the files on disk always match the
                // resources embedded in this build.
                ExtractWebUI();
                string index = Path.Combine(_dataDir, "webui", "index.html");
                Log("navigate " + index + " exists=" + File.Exists(index));
                _web.CoreWebView2.Navigate(index);
            }
            catch (Exception ex) { Log("INIT ERROR: " + ex.ToString()); MessageBox.Show("Failed to initialize UI: " + ex.Message, "Aldeto Online", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        // Init-busy retry: while the shared user data folder is still busy (ERROR_BUSY / E_ABORT),
        // retry with a fresh control, up to 10 attempts.
        async Task InitWebViewWithRetry(string runtimeFolder)
        {
            int attempt = 1;
            while (true)
            {
                try
                {
                    var env = await CoreWebView2Environment.CreateAsync(runtimeFolder, Path.Combine(_dataDir, "wv"));
                    await _web.EnsureCoreWebView2Async(env);
                    return;
                }
                catch (COMException ce)
                    when (attempt < 10 && (ce.HResult == unchecked((int)0x800700AA) || ce.HResult == unchecked((int)0x80004004)))
                {
                    Log("webview busy (attempt " + attempt + ", 0x" + ce.HResult.ToString("X8") + ") - retrying");
                    // A WebView2 whose initialization failed cannot be initialized again, so a
                    // fresh control replaces it. It is created with the current zoom so the layout
                    // matches.
                    var replacement = new WebView2 { Dock = DockStyle.Fill, ZoomFactor = _designZoom };
                    Controls.Remove(_web);
                    _web.Dispose();
                    _web = replacement;
                    Controls.Add(_web);
                    await Task.Delay(1500);
                }
                attempt++;
            }
        }

        // Frameless window: hit-test the title bar as a drag region so it can be moved by dragging.
        protected override void WndProc(ref Message m)
        {
            const int WM_NCCALCSIZE = 0x83, WM_NCHITTEST = 0x84, WM_SYSCOMMAND = 0x112;
            const int HTCLIENT = 1;
            const int SC_MINIMIZE = 0xF020;
            switch (m.Msg)
            {
                case WM_NCCALCSIZE:
                    // When wParam is nonzero, returning 0 removes the standard non-client frame,
                    // so the client area covers the whole window.
                    if (m.WParam != IntPtr.Zero) { m.Result = IntPtr.Zero; return; } // the whole window is client area
                    break;
                case WM_NCHITTEST:
                    // The screen coordinates are packed as signed 16-bit values; the short casts
                    // keep negative coordinates on monitors left of or above the primary one.
                    var sp = new Point((short)((long)m.LParam & 0xFFFF), (short)(((long)m.LParam >> 16) & 0xFFFF));
                    var cp = PointToClient(sp);
                    // The top 42 client pixels drag the window, except the rightmost 60, which
                    // stay client so the page's own window buttons there receive clicks.
                    if (cp.Y <= 42) m.Result = (cp.X > ClientSize.Width - 60) ? (IntPtr)HTCLIENT : (IntPtr)HTCAPTION;
                    else m.Result = (IntPtr)HTCLIENT;
                    return;
                case WM_SYSCOMMAND:
                    // system Minimize: hide to tray instead
                    if (((int)m.WParam & 0xFFF0) == SC_MINIMIZE) { BeginInvoke(new Action(HideToTray)); return; }
                    break;
            }
            base.WndProc(ref m);
        }

        string FindRuntime()
        {
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
            {
                string core = Path.Combine(pf, "Microsoft", "EdgeCore");
                if (!Directory.Exists(core)) continue;
                // This searches every version folder and takes the first file found. Null makes
                // WebView2 use the installed Evergreen runtime.
                var exe = Directory.GetFiles(core, "msedgewebview2.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (exe != null) return Path.GetDirectoryName(exe);
            }
            return null;
        }

        void Log(string s)
        {
            // The log is appended without rotation, and logging failures are swallowed, so logging
            // never interrupts the pipeline.
            try { File.AppendAllText(Path.Combine(_dataDir, "launcher_debug.log"), DateTime.Now.ToString("HH:mm:ss") + " " + s + "\n"); } catch { }
        }

        /// Scales the window with the monitor DPI, shrunk to fit the working area (24px margin) and
        /// never below 60% of the design size. The ZoomFactor follows so the web UI fills the window.
        void ApplyDesignScale(int dpi)
        {
            // This never goes below 1.0, so a DPI under 96 does not shrink the layout; only the
            // working-area fit can shrink it.
            double baseScale = Math.Max(1.0, dpi / 96.0);
            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;

            // The scale is the DPI scale, capped so the window plus a 24px margin fits the working
            // area. For example, at 144 DPI (base 1.5) on a 1366x728 working area, the width limit
            // is 1342/630 ≈ 2.13 and the height limit is 704/351 ≈ 2.01, so the scale stays 1.5
            // and the window is 945x527.
            double scale = Math.Min(baseScale, Math.Min((work.Width - 24) / (double)DesignW, (work.Height - 24) / (double)DesignH));
            // The 60% floor wins over the fit, so on a very small working area the window may
            // extend past it.
            scale = Math.Max(0.6, scale);
            var target = new Size((int)Math.Round(DesignW * scale), (int)Math.Round(DesignH * scale));

            // Both limits are cleared before ClientSize is set, because the old limits would clamp
            // the new size on a DPI change. They are then pinned to the target so the window
            // cannot be resized.
            MinimumSize = Size.Empty;
            MaximumSize = Size.Empty;
            ClientSize = target; // the window frame IS the design space: no outer padding
            MinimumSize = target;
            MaximumSize = target;
            // ZoomFactor is relative to the DPI scale WebView2 already applies, so it is the ratio
            // scale/baseScale. It is 1.0 unless the window had to shrink to fit; for example,
            // 1.2/1.5 gives 0.8.
            _designZoom = scale / baseScale;
            if (_web != null) _web.ZoomFactor = _designZoom;
        }

#if !MONO // Mono WinForms has no DpiChangedEventArgs
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            ApplyDesignScale(e.DeviceDpiNew);
        }
#endif

        void ExtractWebUI()
        {
            string webDir = Path.Combine(_dataDir, "webui");
            Directory.CreateDirectory(Path.Combine(webDir, "assets"));
            Extract("webui/index.html", Path.Combine(webDir, "index.html"));
            string root = Path.GetFullPath(webDir) + Path.DirectorySeparatorChar;
            foreach (var name in typeof(AldetoMainForm).Assembly.GetManifestResourceNames())
                if (name.StartsWith("webui/assets/", StringComparison.Ordinal))
                {
                    string rel = name.Substring("webui/".Length).Replace('\\', '/');
                    string dest = Path.GetFullPath(Path.Combine(webDir, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // resource names must not escape the web folder
                    if (rel.Contains("..") || !dest.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    Extract(name, dest);
                }
        }

        static void Extract(string res, string path)
        {
            // A resource missing from the assembly returns null and is silently skipped; any write
            // error is swallowed, so a partial UI surfaces as a navigation failure.
            try { using (var s = typeof(AldetoMainForm).Assembly.GetManifestResourceStream(res)) { if (s == null) return; using (var f = File.Create(path)) s.CopyTo(f); } }
            catch { }
        }

        // ---------------- security + update pipeline ----------------

        void RunStartupPipeline()
        {
            // This is a check-then-set on a volatile flag, not an atomic one. Callers reach it
            // from the UI thread (navigation, retry, post-exit restore), which serialises them.
            if (_pipelineLive) return;
            _pipelineLive = true;
            _repairTried = false; // each pipeline run may attempt one re-fetch repair
            new Thread(() =>
            {
                try
                {
                    // Update first (launcher, then client), and only THEN verify integrity.
                    Ui("window.__phase('Checking for updates');");
                    Ui("window.__log('Connecting to update server');");
                    Log("PIPELINE: starting update check (urls=" + LoadUpdateUrls().Count + ")");

                    // Cleanup: stale handoff file from the previous run's self-update
                    string launcherFolder = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
                    try { File.Delete(Path.Combine(launcherFolder, "DraneVex.exe.old")); } catch { }
                    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Aldeto Online.lnk");
                    if (!File.Exists(lnk))
                        Log("PIPELINE: desktop shortcut created=" + Shortcut.Create(lnk, Environment.ProcessPath ?? "", launcherFolder, "Aldeto Online", Environment.ProcessPath ?? "", 0));

                    // 1. Launcher self-update.
                    foreach (string url in LoadUpdateUrls())
                    {
                        var sr = Updater.SelfUpdate(url, launcherFolder, m => Ui("window.__log(" + JsonStr(m) + ");"));
                        Log("PIPELINE: launcher self-update via " + url + " -> " + sr.Message);
                        // When a restart is under way, the pipeline stops here; _pipelineLive is
                        // still cleared by the finally.
                        if (sr.Restarting) return; // the relaunched process continues from here
                        // A URL that fails, but not fatally, falls through to the next one. After
                        // the last URL the pipeline continues with the existing launcher.
                        if (sr.Ok) break;          // success/no-change: stop trying other URLs
                    }

                    // 2. Client update over the same feed.
                    bool updated = false, synced = false;
                    _updateLive = true;
                    // The token lets OnFormClosing cancel a running download. _updateLive is set
                    // first, so the close handler only sees a token that exists.
                    _updateCts = new CancellationTokenSource();
                    Ui("window.__dl(true);");
                    try
                    {
                        foreach (string url in LoadUpdateUrls())
                        {
                            Log("PIPELINE: trying update url=" + url);
                            var u = Updater.Run(url, _dataDir, _clientDir, (m, frac) =>
                            {
                                // The download maps onto 5-75% of the bar, leaving 78-96 for the
                                // security steps. For example, frac 0.5 shows 40.
                                double p = 5 + frac * 70;
                                Ui($"window.__progress({p:0.},{JsonStr(m)});");
                                _tray.Text = TrayText("Aldeto - " + m);
                            }, _pause, _updateCts.Token);
                            Log("PIPELINE: update result from " + url + " Ok=" + u.Ok + " Updated=" + u.Updated + " Msg=" + u.Message);
                            if (u.Ok) { synced = true; updated = u.Updated; Ui("window.__log(" + JsonStr(updated ? "Client updated to latest version" : "Client is up to date") + ");"); break; }
                            // Ran false means the updater failed before contacting the feed, so
                            // every URL would fail the same way.
                            if (!u.Ran) break; // startup failure (install root, manifest, no source) - another URL won't help
                            // This exact message text is the signal for a locked file. Any change
                            // to the wording must be made in every comparison of this string.
                            if (u.Message == "A game file is in use - is Aldeto still open?\nClose the game and press Try again.") { Ui("window.__log('A game file is in use - close Aldeto');"); break; }
                        }
                        if (!synced) Ui("window.__log('Offline mode: using local files');");
                    }
                    finally
                    {
                        _updateLive = false; _updateCts.Dispose(); _updateCts = null;
                        _tray.Text = TrayText("Aldeto Online");
                        Ui("window.__dl(false);");
                        // This is set when the user hid the window during the download. The
                        // balloon is posted to the UI thread and skipped if the form's handle is
                        // already gone.
                        if (_updateDoneHidden)
                        {
                            _updateDoneHidden = false;
                            Ui("window.__log('Download finished - click to open');");
                            try { BeginInvoke(new Action(() => { try { _tray.BalloonTipTitle = "Aldeto Online"; _tray.BalloonTipText = "Download finished - the launcher is ready."; _tray.ShowBalloonTip(4000); } catch { } })); }
                            catch (InvalidOperationException) { }
                        }
                    }

                    // 3. Security
                    Log("PIPELINE: starting security checks");
                    Ui("window.__progress(78,'Verifying game integrity');");
                    Ui("window.__log('Verifying game integrity');");
                    bool debuggerOk = !AntiDebug.IsBeingDebugged();
                    Log("PIPELINE: anti-debug check result safe=" + debuggerOk);
                    var integrity = Integrity.Verify(_clientDir, _manifest, _sig);
                    Log("PIPELINE: integrity check result Ok=" + integrity.Ok + " Message=" + integrity.Message);
                    // Self-heal: delete the mismatching files, fetch fresh copies from the feed, then
                    // re-verify once.
                    if (!integrity.Ok && IsRepairableIntegrityFailure(integrity.Message))
                        integrity = RepairClientFiles(integrity);
                    _integrityOk = integrity.Ok;
                    bool selfOk = true;
                    {
                        string lf = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
                        var self = Integrity.VerifyLauncherSelf(lf, Path.Combine(lf, "manifest-l.bin"), Path.Combine(lf, "manifest-l.sig"));
                        Log("PIPELINE: launcher self-check " + (self.Ok ? "verified" : "FAILED: " + self.Message.Replace('\n', ' ')));
                        // A launcher self-check failure overrides the client result, so the
                        // message shown is the launcher's.
                        if (!self.Ok) { integrity = self; _integrityOk = false; selfOk = false; }
                    }
                    FileWatchdog.Initialize(Path.GetDirectoryName(Environment.ProcessPath) ?? "", _clientDir, _manifest, Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? "", "manifest-l.bin"));
                    Ui("window.__progress(88,'Scanning for disallowed software');");
                    Ui("window.__log('Scanning loaded modules');");
                    var hits = AntiBot.Scan();
                    Log("PIPELINE: anti-bot scan found " + hits.Count + " detections");
                    Ui("window.__progress(96,'Applying protections');");
                    Ui("window.__log('Hooking secure callbacks');");
                    // Integrity is not part of ready; it is reported separately below, so news
                    // still loads and the block names the real cause.
                    bool ready = debuggerOk && hits.Count == 0;
                    if (ready)
                    {
                        Ui("window.__log('Protection active');");
                        Ui("window.__finish('PROTECTION ACTIVE');");
                        // This pause leaves the finish state visible before the next UI call.
                        Thread.Sleep(650);
                    }
                    else
                    {
                        string reason = !debuggerOk ? "A debugger was detected. Close it and retry." : "Disallowed software detected (anti-bot).";
                        Log("PIPELINE: blocking launch. reason=" + reason);
                        Ui("window.__block(" + JsonStr(reason) + ");");
                        // Only the first four detections are listed, to keep the log readable.
                        foreach (var h in hits.Take(4)) Ui("window.__log(" + JsonStr(h.Name + " (" + h.Reason + ")") + ",true);");
                    }

                    if (ready && !integrity.Ok)
                    {
                        string reason = integrity.Message;
                        // An in-use message is kept exactly as it is, since it already tells the
                        // user what to do.
                        if (integrity.Message == "A game file is in use - is Aldeto still open?\nClose the game and press Try again.")
                            reason = integrity.Message;
                        // Clearer guidance once the in-session repair has been tried, or when the
                        // download never finished.
                        else if (_repairTried && selfOk)
                            reason = "Game files could not be verified or repaired.\nCheck your internet connection and press Try again.";
                        else if (!_repairTried && !synced && integrity.Message.StartsWith("A protected file is missing", StringComparison.Ordinal))
                            reason = "The game download did not finish (internet connection interrupted). Press Try again - it continues where it stopped.";
                        Ui("window.__block(" + JsonStr(reason) + ");");
                    }

                    Log("PIPELINE: fetching news from " + _newsUrl);
                    FetchNews();
                    Log("PIPELINE: news phase complete");
                    if (ready) Ui("window.__ready();");
                    if (_autoPlay) { _autoPlay = false; Log("PIPELINE: auto-play (test mode)"); StartLaunch(); }
                    // Clients are pushed again because an update may have installed a build that
                    // was missing before.
                    PushClients();
                }
                catch (Exception ex)
                {
                    Log("PIPELINE: exception: " + ex.ToString());
                    try { Fail("Startup failed: " + ex.Message); } catch { }
                }
                finally { _pipelineLive = false; }
            }) { IsBackground = true }.Start();
        }

        // Repairable = a file is modified/corrupt or missing; these can be re-fetched from the feed.
        static bool IsRepairableIntegrityFailure(string message) =>
            message.StartsWith("Modified/corrupt file", StringComparison.Ordinal)
            || message.StartsWith("A protected file is missing", StringComparison.Ordinal);

        /// Deletes exactly the mismatching / missing manifest files and lets the updater re-fetch a
        /// fresh copy of each from the feed. The result is re-verified once.
        Integrity.Result RepairClientFiles(Integrity.Result bad)
        {
            _repairTried = true;
            Log("REPAIR: file-level integrity failure - self-repairing: " + bad.Message);
            Ui("window.__log('Corrupt game files detected - repairing');");
            // The mismatching files are listed again here, not taken from the message, because the
            // message names at most one file. A null list means no files are deleted, but the
            // re-sync still runs.
            var mismatching = Integrity.ListMismatchingFiles(_clientDir, _manifest, _sig);
            int deleted = 0;
            if (mismatching != null)
                foreach (string rel in mismatching)
                {
                    // The count includes only successful deletes; a locked file stays in place,
                    // and the later re-verify reports it.
                    try { File.Delete(Path.Combine(_clientDir, rel.Replace('/', Path.DirectorySeparatorChar))); deleted++; } catch { }
                    Log("REPAIR: deleted corrupt " + rel);
                }
            Log("REPAIR: purged " + deleted + " corrupt file(s) - re-syncing from the feed");
            bool synced = false;
            string lastUpdateMsg = "";
            _updateLive = true; _updateCts = new CancellationTokenSource();
            Ui("window.__dl(true);");
            try
            {
                foreach (string url in LoadUpdateUrls())
                {
                    var u = Updater.Run(url, _dataDir, _clientDir, (m, frac) =>
                    {
                        double p = 5 + frac * 70;
                        Ui($"window.__progress({p:0.},{JsonStr(m)});");
                        _tray.Text = TrayText("Aldeto - " + m);
                    }, _pause, _updateCts.Token);
                    Log("REPAIR: update via " + url + " -> Ok=" + u.Ok + " " + u.Message);
                    lastUpdateMsg = u.Message;
                    if (u.Ok) { synced = true; break; }
                    // A locked file fails the same way on every URL, so retrying other sources
                    // would only repeat the failure.
                    if (u.Message == "A game file is in use - is Aldeto still open?\nClose the game and press Try again.") break; // must not hammer locked files
                    if (!u.Ran) break;
                }
            }
            finally { _updateLive = false; _updateCts.Dispose(); _updateCts = null; _tray.Text = TrayText("Aldeto Online"); Ui("window.__dl(false);"); }
            // This re-verify runs exactly once; its result is final for this run, whatever the
            // download did.
            var recheck = Integrity.Verify(_clientDir, _manifest, _sig);
            Log("REPAIR: re-verify Ok=" + recheck.Ok + " " + recheck.Message);
            if (recheck.Ok) { Ui("window.__log('Game files repaired');"); return recheck; }
            // A locked file blocks the re-fetch repair too - report the real cause.
            bool inUse = !synced && lastUpdateMsg == "A game file is in use - is Aldeto still open?\nClose the game and press Try again.";
            return new Integrity.Result(false, inUse
                ? "A game file is in use - is Aldeto still open?\nClose the game and press Try again."
                : (synced
                    ? "Game files could not be repaired (" + recheck.Message.Replace('\n', ' ') + "). Press Try again."
                    : "Game files are corrupt and could not be re-downloaded.\nCheck your internet connection and press Try again."));
        }

        void FetchNews()
        {
            try
            {
                var feed = News.Fetch(_newsUrl);
                var sb = new StringBuilder("[");
                for (int i = 0; i < feed.Items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var n = feed.Items[i];
                    // Every field goes through JsonStr, so quotes, backslashes and newlines in the
                    // feed cannot break the script.
                    sb.Append("{\"title\":").Append(JsonStr(n.Title)).Append(",\"cat\":").Append(JsonStr(n.Category)).Append(",\"body\":").Append(JsonStr(n.Body)).Append(",\"url\":").Append(JsonStr(n.Url)).Append('}');
                }
                sb.Append(']');
                Ui("window.__news(" + sb + ");");
                // The feed version and build are sent next to this launcher's own build, so the
                // page can compare them.
                Ui("window.__build(" + JsonStr(feed.Version) + "," + JsonStr(feed.Build) + "," + JsonStr(OwnBuild()) + ");");
            }
            catch { Ui("window.__news([]);"); }
        }

        internal static string OwnBuild()
        {
            try
            {
                var a = System.Reflection.Assembly.GetEntryAssembly();
                var info = (System.Reflection.AssemblyInformationalVersionAttribute)System.Attribute.GetCustomAttribute(a, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
                if (info == null) return "";
                string s = info.InformationalVersion;
                int plus = s.IndexOf('+');
                // Only the part after '+' (the source-revision suffix the SDK appends) is used.
                // Without a '+' the result is an empty string, not the whole version.
                return plus >= 0 ? s.Substring(plus + 1) : "";
            }
            catch { return ""; }
        }

        // ---------------- launch ----------------

        void StartLaunch()
        {
            // This guard keeps a double click on Play from starting two launch threads; _busy is
            // cleared in the finally whatever the outcome.
            if (_busy) return;
            Log("LAUNCH: StartLaunch called, _busy=" + _busy);
            _busy = true;
            new Thread(() =>
            {
                try
                {
                    // An unknown _selectedClient yields the default tuple, so dev is false and the
                    // full integrity check runs.
                    bool dev = _clients.FirstOrDefault(c => c.id == _selectedClient).dev;
                    Log("LAUNCH: starting security verification for play (client=" + _selectedClient + " dev=" + dev + ")");
                    Ui("window.__phase('Verifying security');");
                    Ui("window.__log('Anti-debug check');");
                    bool debuggerOk = !AntiDebug.IsBeingDebugged();
                    Ui("window.__progress(30,'Anti-debug check');");
                    if (!debuggerOk) { Fail("A debugger was detected. Close it and retry."); return; }
                    // DEV clients are unsigned local builds - the manifest cannot cover them
                    bool integrityOk = true;
                    // Dev builds skip only the client manifest check; the debugger, launcher
                    // self-check and module scan still apply.
                    if (!dev)
                    {
                    Ui("window.__log('Verifying game integrity');");
                    var integrity = Integrity.Verify(_clientDir, _manifest, _sig);
                    Ui("window.__progress(60,'Verifying game integrity');");
                    // same in-session self-repair as the startup pipeline
                    if (!integrity.Ok && IsRepairableIntegrityFailure(integrity.Message))
                        integrity = RepairClientFiles(integrity);
                    integrityOk = integrity.Ok;
                    if (!integrity.Ok) { Fail(integrity.Message); return; }
                    }
                    // Never launch if the launcher itself fails its own integrity check.
                    string lf = Path.GetDirectoryName(Environment.ProcessPath) ?? "";
                    var self = Integrity.VerifyLauncherSelf(lf, Path.Combine(lf, "manifest-l.bin"), Path.Combine(lf, "manifest-l.sig"));
                    if (!self.Ok) { Log("LAUNCH: self-check FAILED: " + self.Message.Replace('\n', ' ')); Fail(self.Message); return; }
                    FileWatchdog.Initialize(Path.GetDirectoryName(Environment.ProcessPath) ?? "", _clientDir, _manifest, Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? "", "manifest-l.bin"));
                    Ui("window.__log('Scanning loaded modules');");
                    var hits = AntiBot.Scan();
                    Ui("window.__progress(85,'Scanning for disallowed software');");
                    if (hits.Count > 0) { Fail("Disallowed software detected (anti-bot)."); foreach (var h in hits.Take(4)) Ui("window.__log(" + JsonStr(h.Name + " (" + h.Reason + ")") + ",true);"); return; }
                    Ui("window.__log('Establishing encrypted session');");
                    Ui("window.__progress(95,'Establishing encrypted session');");
                    Ui("window.__finish('PROTECTION ACTIVE');");
                    // This short pause leaves the protection state visible before the window
                    // hides.
                    Thread.Sleep(500);
                    Ui("window.__phase('Starting Aldeto');");
                    Launch();
                }
                catch (Exception ex) { Log("LAUNCH: exception: " + ex.ToString()); try { Fail("Launch failed: " + ex.Message); } catch { } }
                finally { _busy = false; }
            }) { IsBackground = true }.Start();
        }

        void Fail(string msg) => Ui("window.__block(" + JsonStr(msg) + ");");

        void Launch()
        {
            Log("LAUNCH: Launch() called");
            var sel = _clients.FirstOrDefault(c => c.id == _selectedClient);
            string target = sel.path;
            Log("LAUNCH: selected client id=" + _selectedClient + " path=" + target + " exists=" + File.Exists(target));
            // A build that disappeared after selection is reported in a dialog, not as a launch
            // failure.
            if (string.IsNullOrEmpty(target) || !File.Exists(target))
            {
                Ui("window.__hide&&window.__hide();");
                Ui("window.__dialog&&window.__dialog('Build unavailable'," + JsonStr(sel.label + " is not installed locally. Choose an available build.") + ");");
                return;
            }
            string workDir = Path.GetDirectoryName(target) ?? _clientDir;
            // The session token is set in this process's environment just before launch, so the
            // child process inherits it.
            Environment.SetEnvironmentVariable("ALDETO_SESSION", SessionGate.NewSessionToken(target));
            // The job object is closed when the client exits, so closing the launcher's handle
            // also ends a client still running inside the job.
            _job = Hardening.CreateKillOnCloseJob();
            Log("LAUNCH: job object created handle=" + _job);
            _client = Hardening.LaunchHardened(target, workDir, _job);
            Log("LAUNCH: client process launched handle=" + _client);
            if (_client == IntPtr.Zero)
            {
                Log("LAUNCH: BLOCKED - client launch returned IntPtr.Zero");
                if (_job != IntPtr.Zero) { Native.CloseHandle(_job); _job = IntPtr.Zero; }
                Ui("window.__hide&&window.__hide();");
                Ui("window.__dialog&&window.__dialog('Launch failed','The client could not be started.');");
                return;
            }
            Log("LAUNCH: client launched successfully, hiding launcher UI");
            Ui("window.__hide&&window.__hide();");
            BeginInvoke(new Action(() => { _tray.Visible = false; Hide(); }));
            new Thread(() =>
            {
                int wd = 0;
                // WaitForSingleObject returns 0 when the process has exited; each 4 s timeout runs
                // one watchdog pass.
                while (Native.WaitForSingleObject(_client, 4000) != 0)
                {
                    // Watchdog: hook loaded after launcher start, or game-file swap (TOCTOU)
                    var live = AntiBot.Scan();
                    // Any detection terminates the client with exit code 1 and leaves the loop;
                    // the cleanup below runs the same way after a normal exit.
                    if (live.Count > 0) { Log("watchdog: disallowed software while playing (" + live.Count + " hit(s))"); Native.TerminateProcess(_client, 1); break; }
                    string modHit = AntiBot.CheckClientModules(Native.GetProcessId(_client));
                    if (modHit != null) { Log("watchdog: " + modHit); Native.TerminateProcess(_client, 1); break; }
                    // The full file verification runs on every 8th pass, about every 32 s, because
                    // it is much slower than the module scans.
                    if (++wd >= 8) { wd = 0; string tamper = FileWatchdog.VerifyAll(); if (tamper != null) { Log("watchdog: " + tamper); Native.TerminateProcess(_client, 1); break; } }
                }
                uint exit; Native.GetExitCodeProcess(_client, out exit); Log("LAUNCH: client exited code=0x" + exit.ToString("X8"));
                // The job handle is closed before the process handle; both are zeroed so that a
                // later launch starts clean.
                if (_job != IntPtr.Zero) { Native.CloseHandle(_job); _job = IntPtr.Zero; }
                if (_client != IntPtr.Zero) { Native.CloseHandle(_client); _client = IntPtr.Zero; }
                // When the client exits, the launcher is shown again and the full pipeline reruns,
                // so updates and checks are fresh before the next play.
                BeginInvoke(new Action(() => { _tray.Visible = false; WindowState = FormWindowState.Normal; Show(); Activate(); RunStartupPipeline(); }));
            }) { IsBackground = true }.Start();
        }

        void Restore() { _tray.Visible = false; WindowState = FormWindowState.Normal; Show(); Activate(); }

        void HideToTray() { _tray.Visible = true; if (_updateLive) _tray.Text = TrayText("Aldeto - downloading in background..."); Hide(); }

        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // The first close during a download only cancels it. The close is posted again so the
            // form closes after this handler returns, and the second pass sees
            // IsCancellationRequested and closes for real.
            var cts = _updateCts;
            if (_updateLive && cts != null && !cts.IsCancellationRequested)
            {
                Log("CLOSE: update live (" + (Visible ? "visible" : "hidden") + ") - cancelling update, closing");
                // _updateLive is cleared here so the UI stops treating the download as live before
                // the updater thread notices the cancel.
                _updateLive = false;
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
                e.Cancel = true;
                BeginInvoke(new Action(Close));
                return;
            }
            if (_updateLive && cts != null) try { cts.Cancel(); } catch (ObjectDisposedException) { }
            try { _tray.Visible = false; } catch { }
            _tray.Dispose();
        }

        // ---------------- UI bridge ----------------

        void PushLinks()
        {
            string js = "{\"web\":\"" + Js(_webUrl) + "\",\"discord\":\"" + Js(_discordUrl) + "\",\"insta\":\"" + Js(_instaUrl) + "\",\"facebook\":\"" + Js(_facebookUrl) + "\",\"tiktok\":\"" + Js(_tiktokUrl) + "\",\"whatsapp_channel\":\"" + Js(_whatsappChannelUrl) + "\",\"whatsapp_community\":\"" + Js(_whatsappCommunityUrl) + "\",\"whatsapp_community2\":\"" + Js(_whatsappCommunity2Url) + "\"}";
            Exec("window.__setLinks&&window.__setLinks(" + js + ");");
            PushClients();
        }

        void PushClients()
        {
            var sb = new StringBuilder("window.__setClients&&window.__setClients({");
            sb.Append("selected:").Append(JsonStr(_selectedClient)).Append(",clients:[");
            for (int i = 0; i < _clients.Length; i++)
            {
                var c = _clients[i];
                if (i > 0) sb.Append(',');
                sb.Append("{\"id\":").Append(JsonStr(c.id)).Append(",\"label\":").Append(JsonStr(c.label)).Append(",\"dev\":").Append(c.dev ? "true" : "false").Append(",\"available\":").Append(File.Exists(c.path) ? "true" : "false").Append('}');
            }
            sb.Append("]});");
            Exec(sb.ToString());
        }

        /// <summary>
        /// Backslash, double quote, newline and carriage return are escaped; other control
        /// characters are left as they are.
        /// </summary>
        static string Js(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        static string JsonStr(string s) => "\"" + Js(s) + "\"";

        void Exec(string js)
        {
            // Scripts sent before the window handle exists are dropped, not queued; BeginInvoke
            // would throw without a handle.
            if (!IsHandleCreated) return;
            // ExecuteScriptAsync is not awaited; BeginInvoke keeps calls in posting order, but a
            // script's result or error is ignored.
            BeginInvoke(new Action(() => { try { if (_web?.CoreWebView2 != null) _web.CoreWebView2.ExecuteScriptAsync(js); } catch { } }));
        }
        // BeginInvoke posts to the WinForms message queue in call order, so all script calls go
        // through the same Exec path.
        void Ui(string js) => Exec(js);

        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(msg)) return;
            string a, url = null;
            JsonDocument doc = null;
            try
            {
                // A message that is not JSON, or has no string "a", is ignored.
                doc = JsonDocument.Parse(msg);
                a = doc.RootElement.GetProperty("a").GetString();
                if (doc.RootElement.TryGetProperty("url", out var u)) url = u.GetString();
            }
            catch { return; }
            switch (a)
            {
                case "drag":
                    BeginInvoke(new Action(() => { ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0); }));
                    return;
                case "min":
                    // During a download, minimize goes to the tray and marks that a balloon should
                    // be shown when the download ends.
                    if (_updateLive) { _updateDoneHidden = true; HideToTray(); }
                    else WindowState = FormWindowState.Minimized;
                    return;
                case "tray":
                    if (_updateLive) _updateDoneHidden = true;
                    HideToTray(); return;
                case "pause": _pause.Pause(); Log("DOWNLOAD: paused");  return;
                case "resume": _pause.Resume(); Log("DOWNLOAD: resumed");  return;
                case "exit":
                case "close": Close(); return;
                case "retry":
                    // While a pipeline is running, Retry does nothing.
                    if (_pipelineLive) break;
                    Ui("window.__log('Retrying - checking for updates');");
                    RunStartupPipeline();
                    return;
                case "open":
                    if (!string.IsNullOrEmpty(url)) OpenUrl(url);
                    break;
                case "select":
                    // The id is stored as given, even if unknown; Launch then shows the "not
                    // installed" dialog.
                    if (doc.RootElement.TryGetProperty("client", out var c)) _selectedClient = c.GetString() ?? _selectedClient;
                    return;
                case "play":
                    if (doc.RootElement.TryGetProperty("client", out var pc)) _selectedClient = pc.GetString() ?? _selectedClient;
                    StartLaunch(); return;
                case "options":
                    Ui("window.__dialog('Options'," + JsonStr("Aldeto Online v1.0.0\nProtected client · Tibia 7.4\n\nClient path: " + _clientDir) + ");");
                    break;
            }
        }

        void OpenUrl(string url)
        {
            Uri uri;
            // Only absolute http and https URLs are opened, so the page cannot start file or
            // custom-protocol handlers.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }
    }
}
