/*
 * A borderless, skinned launcher window that runs the sync engine, shows progress in two bars and
 * a two-line status plate, and enables Start once files are current. The Shown event runs the
 * first, foreground sync. While pre-patching is on, a five-minute timer repeats it in background
 * mode. The syncing flag keeps the syncs and the voice download in the other partial from
 * overlapping. OnProgress stores each report in latest on the UI thread, and a half-second timer
 * turns latest into status text through the speed meter. A registered window message lets another
 * process bring this window back from the tray.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Launcher.Engine.Game;
using Launcher.Engine.Manifest;
using Launcher.Engine.Net;
using Launcher.Engine.Signing;
using Launcher.Engine.Sync;
using Launcher.Engine.Util;

namespace Launcher.UI
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// This is passed to the engine as BakedUrl, next to the URL read from the install's ini
        /// file.
        /// </summary>
        private const string BakedUrl = "http://203.0.113.10/renrotro/release.json";
        private const string LauncherKey = "Software\\renroTro\\Launcher";
        private const TextFormatFlags LineFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        /// <summary>
        /// Sent together from OnMouseDown, these make a press on the borderless form act like a
        /// press on a title bar, so Windows moves the window.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int HTCAPTION = 2;
        /// <summary>
        /// Posting to this handle reaches every top-level window, so the running launcher gets the
        /// message without being looked up.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// The plate is the dark backdrop behind the text. StatusArea lies inside it and is split
        /// into two 21-pixel lines (42 / 2) in OnPaint.
        /// </summary>
        private static readonly Rectangle StatusPlate = new Rectangle(232, 352, 530, 52);
        private static readonly Rectangle StatusArea = new Rectangle(244, 357, 506, 42);
        private static readonly Color StateColor = Color.FromArgb(240, 214, 150);
        private static readonly Color DetailColor = Color.FromArgb(205, 205, 205);
        private static readonly Color SpeedColor = Color.FromArgb(60, 220, 205);
        /// <summary>
        /// The check bitmap is drawn at PrePatchBox. The larger PrePatchArea also covers the label
        /// and is the click target, the tooltip zone and the region repainted on a toggle.
        /// </summary>
        private static readonly Rectangle PrePatchBox = new Rectangle(649, 512, 16, 14);
        private static readonly Rectangle PrePatchArea = new Rectangle(645, 508, 104, 22);
        /// <summary>
        /// Registering the same string returns the same message number in every process, so a
        /// sender and the running form agree on it.
        /// </summary>
        public static readonly int ShowMessage = RegisterWindowMessage("renroTro.Launcher.Show");

        private readonly bool repair;
        private readonly bool startHidden;
        private readonly SkinButton home;
        private readonly SkinButton setting;
        private readonly SkinButton start;
        private readonly SkinButton end;
        private readonly SkinProgressBar current;
        private readonly SkinProgressBar total;
        private readonly NewsPanel news;
        private string newsUrl;
        private int flashTicks;
        private SyncProgress latest;
        private SyncPhase meterPhase;
        private ReleaseManifest manifest;
        private bool prePatch;
        private bool exiting;
        private bool syncing;
        private bool trayHintShown;
        private bool overPrePatch;

        /// <summary>
        /// The directory of the running executable, with no trailing backslash, used as the install
        /// directory for syncing, settings and starting the game.
        /// </summary>
        private readonly string installDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        private readonly Bitmap background = Skin.Bitmap("base.bmp");
        private readonly ToolTip tips = new ToolTip();
        private readonly System.Windows.Forms.Timer flashTimer = new System.Windows.Forms.Timer { Interval = 500 };
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly Font stateFont = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        private readonly Font detailFont = new Font("Segoe UI", 9f);
        private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 500 };
        private readonly SpeedMeter meter = new SpeedMeter(5d);
        /// <summary>
        /// A monotonic time base; its elapsed seconds are paired with byte counts in the speed
        /// meter.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private string stateText = "";
        private string speedText = "";
        private string fileText = "";
        private string sizeText = "";
        private readonly Bitmap checkOff = Skin.Bitmap("Check_Normal.bmp");
        private readonly Bitmap checkOn = Skin.Bitmap("Check_Down.bmp");
        private readonly NotifyIcon tray = new NotifyIcon { Text = "renroTro" };
        /// <summary>
        /// 300000 ms is five minutes between background checks. The timer runs only while
        /// pre-patching is on.
        /// </summary>
        private readonly System.Windows.Forms.Timer patchTimer = new System.Windows.Forms.Timer { Interval = 300000 };

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// repair asks for a full check on the foreground sync only. startHidden sends the window
        /// straight to the tray, but only when pre-patching is also on.
        /// </summary>
        public MainForm(bool repair, bool startHidden = false)
        {
            this.repair = repair;
            this.startHidden = startHidden;
            Text = "renroTro";
            Icon = Skin.AppIcon();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = background.Size;
            DoubleBuffered = true;

            news = AddControl(new NewsPanel(background), 244, 100, 512, 244);
            current = AddControl(new SkinProgressBar(), 326, 431, 434, 8);
            total = AddControl(new SkinProgressBar(), 326, 447, 434, 8);
            home = AddButton("home_normal.bmp", "home_hover.bmp", "home_push.bmp", null, 229, 476, "Go to homepage");
            setting = AddButton("option_normal.bmp", "option_normal.bmp", "option_normal.bmp", "option_disable.bmp", 367, 476, "Set the option");
            start = AddButton("start_normal.bmp", "start_hover.bmp", "start_push.bmp", "start_disable.bmp", 505, 476, "Start the game");
            end = AddButton("end_normal.bmp", "end_hover.bmp", "end_push.bmp", null, 643, 476, "Close the game");
            // Both stay disabled until a sync succeeds, so the game cannot start before its files
            // and manifest are known.
            setting.Enabled = false;
            start.Enabled = false;

            home.Click += (s, e) => OpenHomepage();
            setting.Click += async (s, e) => await OpenSettingsAsync();
            start.Click += (s, e) => StartGame();
            end.Click += (s, e) => Close();

            flashTimer.Tick += (s, e) =>
            {
                start.Flash();
                // Ten ticks at 500 ms flash Start for about five seconds, then the timer stops
                // itself.
                if (++flashTicks >= 10) flashTimer.Stop();
            };
            statusTimer.Tick += (s, e) => UpdateStatus();
            statusTimer.Start();

            using (var key = Registry.CurrentUser.OpenSubKey(LauncherKey))
            {
                // A missing key, a missing value or a value that is not an int all read as off.
                prePatch = key?.GetValue("PrePatch") is int value && value != 0;
            }

            tray.Icon = Icon;
            // The tray icon is shown only while pre-patching is on, and SetPrePatch keeps it in
            // step.
            tray.Visible = prePatch;
            tray.DoubleClick += (s, e) => ShowFromTray();
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("Open renroTro", null, (s, e) => ShowFromTray());
            tray.ContextMenuStrip.Items.Add("Exit", null, (s, e) => Exit());

            patchTimer.Enabled = prePatch;
            patchTimer.Tick += async (s, e) =>
            {
                // Ticks are dropped while the game runs, before any manifest is loaded, or after
                // pre-patching was turned off. RunSyncAsync also drops them while another sync
                // runs.
                if (prePatch && manifest != null && !GameRunning())
                    await RunSyncAsync(true);
            };

            Shown += async (s, e) =>
            {
                // The hide comes before the await, so a tray start is hidden while its first sync
                // runs.
                if (startHidden && prePatch) Hide();
                await RunSyncAsync();
            };
        }

        public static void AskRunningLauncherToShow()
        {
            // Any running MainForm receives this in WndProc and shows itself.
            PostMessage(HWND_BROADCAST, ShowMessage, IntPtr.Zero, IntPtr.Zero);
        }

        protected override void WndProc(ref Message m)
        {
            // Base handling still runs afterwards, so the message is not swallowed.
            if (m.Msg == ShowMessage) ShowFromTray();
            base.WndProc(ref m);
        }

        private bool GameRunning()
        {
            // Processes are matched by the manifest's exe name without its extension. A missing
            // name counts as not running.
            var exe = manifest?.Game?.Exe;
            if (string.IsNullOrEmpty(exe)) return false;
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
            // Each Process handle is disposed at once; only the array length is used afterwards.
            foreach (var process in processes) process.Dispose();
            return processes.Length != 0;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var over = PrePatchArea.Contains(e.Location);
            // The tooltip changes only when the pointer crosses the area's edge, not on every move
            // inside or outside it.
            if (over == overPrePatch) return;
            overPrePatch = over;
            tips.SetToolTip(this, over ? "Keep renroTro in the tray and install new patches automatically" : null);
        }

        private T AddControl<T>(T control, int x, int y, int w, int h) where T : Control
        {
            control.Bounds = new Rectangle(x, y, w, h);
            Controls.Add(control);
            return control;
        }

        private SkinButton AddButton(string normal, string hover, string pushed, string disabled, int x, int y, string tooltip)
        {
            // A null disabled name passes null through; home and end have no disabled image.
            var button = new SkinButton(Skin.Bitmap(normal), Skin.Bitmap(hover), Skin.Bitmap(pushed),
                disabled == null ? null : Skin.Bitmap(disabled));
            button.Location = new Point(x, y);
            Controls.Add(button);
            tips.SetToolTip(button, tooltip);
            return button;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Drawing the full skin here replaces the default background fill under the child
            // controls.
            e.Graphics.DrawImageUnscaled(background, 0, 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawImageUnscaled(prePatch ? checkOn : checkOff, PrePatchBox.Location);
            // The plate appears only when there is state text, so an idle form shows the bare
            // skin.
            if (stateText.Length > 0) DrawPlate(e.Graphics, StatusPlate);

            // With StatusArea (244, 357, 506, 42), top is y 357, height 21, and bottom starts at y
            // 378, height 21.
            var top = new Rectangle(StatusArea.X, StatusArea.Y, StatusArea.Width, StatusArea.Height / 2);
            var bottom = new Rectangle(StatusArea.X, top.Bottom, StatusArea.Width, StatusArea.Height / 2);
            DrawLine(e.Graphics, top, stateText, stateFont, StateColor, speedText, SpeedColor, TextFormatFlags.EndEllipsis);
            // PathEllipsis cuts the middle of a long file path so its name stays visible. The top
            // line cuts its end instead.
            DrawLine(e.Graphics, bottom, fileText, detailFont, DetailColor, sizeText, DetailColor, TextFormatFlags.PathEllipsis);
        }

        private static void DrawPlate(Graphics g, Rectangle r)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Five fills run from grow 4 to 0. Each shrinks by 4 - grow pixels with radius 6 +
            // grow: (inflate 0, r 10, alpha 22) down to (inflate -4, r 6, alpha 150). The faint
            // outer layers stack into a soft edge around a dark core.
            for (var grow = 4; grow >= 0; grow--)
            {
                using (var path = Rounded(Rectangle.Inflate(r, grow - 4, grow - 4), 6 + grow))
                using (var brush = new SolidBrush(Color.FromArgb(grow == 0 ? 150 : 22, 0, 0, 0)))
                {
                    g.FillPath(brush, path);
                }
            }
        }

        private static GraphicsPath Rounded(Rectangle r, int radius)
        {
            // Each corner arc sits in a d-by-d square, going clockwise from top-left. AddArc links
            // the arcs with straight edges, and CloseFigure joins the last arc to the first.
            var d = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        private static void DrawLine(Graphics g, Rectangle line, string left, Font font, Color leftColor,
            string right, Color rightColor, TextFormatFlags ellipsis)
        {
            // The right text is measured first and drawn right-aligned. The left text then gets
            // the remaining width minus a 12-pixel gap. With a 506-wide line and a 100-pixel
            // speed, that leaves 394.
            var rightWidth = right.Length == 0 ? 0 : TextRenderer.MeasureText(g, right, font, line.Size, LineFlags).Width;
            if (rightWidth > 0)
                TextRenderer.DrawText(g, right, font, line, rightColor, LineFlags | TextFormatFlags.Right);
            if (left.Length > 0)
                TextRenderer.DrawText(g, left, font,
                    new Rectangle(line.X, line.Y, line.Width - rightWidth - 12, line.Height), leftColor, LineFlags | ellipsis);
        }

        private void SetStatus(string state, string speed = "", string file = "", string size = "")
        {
            // The status timer calls this every 500 ms, so unchanged text skips the repaint.
            if (state == stateText && speed == speedText && file == fileText && size == sizeText) return;
            stateText = state;
            speedText = speed;
            fileText = file;
            sizeText = size;
            Invalidate(StatusPlate);
        }

        private void UpdateStatus()
        {
            var p = latest;
            // A null latest means no sync is reporting, so the last text stays.
            if (p == null) return;
            // The meter restarts on each phase change, so byte counts from different phases are
            // never mixed into one speed.
            if (p.Phase != meterPhase)
            {
                meter.Reset();
                meterPhase = p.Phase;
            }
            var speed = meter.Add(clock.Elapsed.TotalSeconds, p.TotalDone);
            var sizes = ProgressText.Size(p.TotalDone) + " / " + ProgressText.Size(p.TotalTotal);
            switch (p.Phase)
            {
                case SyncPhase.Manifest:
                    SetStatus("Checking for updates...");
                    break;
                case SyncPhase.Scan:
                    SetStatus("Checking files", "", "", sizes);
                    break;
                case SyncPhase.Download:
                case SyncPhase.Voice:
                    var action = p.Phase == SyncPhase.Voice ? "Downloading voice pack" : "Downloading";
                    // For example, FilesDone 3 and FilesTotal 12 give "  -  3 of 12 files". When
                    // FilesTotal is zero, nothing is added.
                    var files = p.FilesTotal > 0 ? "  -  " + p.FilesDone + " of " + p.FilesTotal + " files" : "";
                    // Once all bytes are in, or TotalTotal is zero, the line shows Verifying
                    // without speed or time left.
                    if (p.TotalDone >= p.TotalTotal)
                    {
                        SetStatus("Verifying" + files, "", p.File ?? "", sizes);
                        break;
                    }
                    // An empty time-left string leaves only the sizes on the bottom right.
                    var left = ProgressText.TimeLeft(p.TotalTotal - p.TotalDone, speed);
                    SetStatus(action + files, ProgressText.Speed(speed), p.File ?? "",
                        left.Length == 0 ? sizes : sizes + "  -  " + left);
                    break;
                case SyncPhase.Install:
                    SetStatus("Installing");
                    break;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses are handled. A press on the pre-patch area toggles the option;
            // anywhere else it starts a window drag.
            if (e.Button != MouseButtons.Left) return;
            if (PrePatchArea.Contains(e.Location))
            {
                SetPrePatch(!prePatch);
                return;
            }
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        private async System.Threading.Tasks.Task RunSyncAsync(bool background = false)
        {
            // Every caller runs on the UI thread, so this check and the set below cannot
            // interleave.
            if (syncing) return;
            syncing = true;
            try { await RunSyncCoreAsync(background).ConfigureAwait(true); }
            finally { syncing = false; }
        }

        private async System.Threading.Tasks.Task RunSyncCoreAsync(bool background)
        {
            // A foreground sync runs only from Shown, while the constructor still has both buttons
            // disabled.
            if (background)
            {
                start.Enabled = false;
                setting.Enabled = false;
            }

            // Only the Retry answer loops; every other path returns.
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    var progress = new Progress<SyncProgress>(OnProgress);
                    var options = new SyncOptions
                    {
                        InstallDir = installDir,
                        IniUrl = LauncherIni.ReadReleaseUrl(installDir),
                        BakedUrl = BakedUrl,
                        Keys = TrustedKeys.All,
                        Repair = repair && !background,
                        Language = LanguageSettings.Read(),
                        LauncherFile = Path.GetFileName(Application.ExecutablePath),
                        LauncherVersion = typeof(MainForm).Assembly.GetName().Version,
                        ManifestReady = m =>
                        {
                            // The engine may call this off the UI thread, so the news load is
                            // marshalled. BeginInvoke throws InvalidOperationException once the
                            // handle is gone, and that is ignored. The task is discarded because
                            // LoadNewsAsync catches its own failures.
                            try { BeginInvoke(new Action(() => { _ = LoadNewsAsync(m); })); }
                            catch (InvalidOperationException) { }
                        }
                    };

                    // The engine runs on the pool. ConfigureAwait(true) brings the rest back to
                    // the UI thread to touch controls.
                    var result = await System.Threading.Tasks.Task.Run(
                        () => SyncEngine.RunAsync(options, progress, cts.Token)).ConfigureAwait(true);
                    latest = null;
                    // After a launcher update, the buttons stay disabled and this process restarts
                    // and exits.
                    if (result.LauncherUpdated)
                    {
                        SetStatus("Restarting the launcher...");
                        RestartUpdated();
                        return;
                    }

                    manifest = result.Manifest;
                    current.Percent = 100;
                    total.Percent = 100;
                    start.Enabled = true;
                    setting.Enabled = true;
                    SetStatus("Ready to play");
                    // A foreground success flashes Start. A background one gives only a tray
                    // balloon, and only when something was downloaded.
                    if (!background)
                    {
                        flashTimer.Start();
                        return;
                    }
                    if (result.Downloaded > 0)
                        tray.ShowBalloonTip(5000, "renroTro", "A new patch was installed. renroTro is ready to play.", ToolTipIcon.Info);
                    return;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    if (IsDisposed) return;
                    latest = null;
                    // A failed background check re-enables the buttons so the current files stay
                    // playable; the next timer tick tries again.
                    if (background)
                    {
                        SetStatus("Update check failed, trying again later");
                        start.Enabled = true;
                        setting.Enabled = true;
                        return;
                    }
                    SetStatus("Update failed");
                    // In the foreground, Retry loops back to a new sync, and any other answer
                    // closes the launcher.
                    if (MessageBox.Show(this, Describe(ex) + "\n\nWould you like to try again?", "renroTro",
                            MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) != DialogResult.Retry)
                    {
                        Exit();
                        return;
                    }
                }
            }
        }

        private static string Describe(Exception e)
        {
            // Known engine and file exceptions get a plain lead line. Anything else shows its type
            // name with the message.
            if (e is ManifestException) return "You have failed to connect to the server.\n" + e.Message;
            if (e is DownloadException) return "There has been an error while patching.\n" + e.Message;
            if (e is DiskSpaceException) return "There is not enough disk space for the update.\n" + e.Message;
            if (e is IOException || e is UnauthorizedAccessException) return "The game files could not be written.\n" + e.Message;
            return e.GetType().Name + ": " + e.Message;
        }

        private void OnProgress(SyncProgress p)
        {
            // On a phase change, the status is redrawn at once instead of waiting up to 500 ms for
            // the timer.
            var phaseChanged = latest == null || latest.Phase != p.Phase;
            latest = p;
            if (phaseChanged) UpdateStatus();

            switch (p.Phase)
            {
                case SyncPhase.Manifest:
                    current.Percent = 0;
                    total.Percent = 0;
                    break;
                case SyncPhase.Scan:
                    current.BarColor = SkinProgressBar.Verify;
                    total.BarColor = SkinProgressBar.Verify;
                    current.Percent = Percent(p.CurrentDone, p.CurrentTotal);
                    total.Percent = Percent(p.TotalDone, p.TotalTotal);
                    break;
                case SyncPhase.Download:
                    current.BarColor = SkinProgressBar.Download;
                    total.BarColor = SkinProgressBar.Download;
                    current.Percent = Percent(p.CurrentDone, p.CurrentTotal);
                    total.Percent = Percent(p.TotalDone, p.TotalTotal);
                    break;
                case SyncPhase.Install:
                    current.BarColor = SkinProgressBar.Verify;
                    total.BarColor = SkinProgressBar.Verify;
                    current.Percent = 100;
                    total.Percent = 100;
                    break;
                // Done only resets the bar colour; the percentages are left as they were.
                case SyncPhase.Done:
                    current.BarColor = SkinProgressBar.Download;
                    total.BarColor = SkinProgressBar.Download;
                    break;
            }
        }

        private static int Percent(long done, long whole)
        {
            // done is clamped to the range 0 to whole. For example, 750 of 1000 gives 75, 1200 of
            // 1000 gives 100, and whole 0 gives 0.
            return whole > 0 ? (int)(100L * Math.Max(0L, Math.Min(done, whole)) / whole) : 0;
        }

        private async System.Threading.Tasks.Task LoadNewsAsync(ReleaseManifest m)
        {
            var url = m?.Links?.News;
            // Only absolute http or https addresses are fetched.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            // The same URL is not fetched again once the panel already has text.
            if (url == newsUrl && news.HasText) return;
            newsUrl = url;
            try
            {
                // The fetch is capped at 10 seconds and 256 KB. Any failure except
                // OutOfMemoryException leaves the panel unchanged.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 256 * 1024 })
                {
                    var text = await http.GetStringAsync(uri).ConfigureAwait(true);
                    // The form may have closed during the fetch.
                    if (!IsDisposed) news.SetText(text);
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // The cursor is asked rather than e.Location: Mono hands a child's wheel on to the form
            // in the child's coordinates.
            if (news.Bounds.Contains(PointToClient(MousePosition))) news.Wheel(e.Delta);
        }

        private void OpenHomepage()
        {
            var url = manifest?.Links?.Homepage;
            // The same http or https filter as for news, so the shell is only ever given a web
            // address.
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            try
            {
                // UseShellExecute hands the URL to the default browser. A Win32Exception from a
                // missing handler is ignored.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Win32Exception)
            {
            }
        }

        private void RestartUpdated()
        {
            try
            {
                // Flags are built from this run's state. For example, a repair run that is hidden
                // in the tray gives "--updated --repair --tray".
                var args = "--updated" + (repair ? " --repair" : "") + (Visible ? "" : " --tray");
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, args)
                {
                    UseShellExecute = false,
                    WorkingDirectory = installDir
                });
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show(this, "The launcher was updated but could not restart.\nPlease start renroTro again.\n" + ex.Message,
                    "renroTro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // This process exits even when the new one could not start, after the message above.
            Exit();
        }

        private void StartGame()
        {
            // Without a manifest there is no game entry to start.
            if (manifest == null) return;
            flashTimer.Stop();
            try
            {
                var language = LanguageSettings.Read();
                if (LanguageSettings.IsValidCode(language)) LanguageSettings.Write(language);
                GameStarter.Start(installDir, manifest.Game);
                // Close passes through OnFormClosing, so with pre-patching on the window is hidden
                // to the tray instead of exiting.
                Close();
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show(this, "The game could not be started.\n" + ex.Message, "renroTro",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
