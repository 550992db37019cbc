/*
 * Builds and runs a fixed-size, borderless launcher window. It paints a dimmed cover background,
 * shows link buttons, a server clock and a rates grid, and polls the login and game ports with
 * timed TCP connects. After the window is shown it fetches launcher info, which can replace the
 * rates, clock offset and link URLs and can offer a newer launcher. It then marks the client ready
 * and polls server status every minute. FULL CHECK runs the updater's manifest, scan and download
 * steps under a cancellable token, while shared busy/ready flags keep PLAY disabled until a run
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorlaRex
{
    /// <summary>
    /// Owns every child control and the images it draws, and releases the timers, images, updater
    /// and root cancellation source when the form closes.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        /// <summary>
        /// Client size in pixels; all child bounds and the background glow polygon are laid out
        /// against these fixed values.
        /// </summary>
        private const int LauncherWidth = 1080;
        private const int LauncherHeight = 650;
        private readonly LauncherConfig _config;
        private readonly GameUpdater _updater;
        /// <summary>
        /// Root token for the form's lifetime; it is cancelled on close, and each update run links
        /// its own token to it.
        /// </summary>
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        /// <summary>
        /// Linked source for the update run in progress, or null when idle; the repair button
        /// cancels through it.
        /// </summary>
        private CancellationTokenSource _operation;
        /// <summary>
        /// Polls server reachability once a minute (60000 ms) after the first check done in the
        /// Shown handler.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTimer = new System.Windows.Forms.Timer { Interval = 60000 };
        /// <summary>
        /// Set while a status probe is in flight so overlapping timer ticks return instead of
        /// stacking probes.
        /// </summary>
        private bool _checkingServer;
        private readonly GoldButton _playButton;
        private readonly GoldButton _repairButton;
        private readonly SmoothProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly Label _progressLabel;
        /// <summary>
        /// Ticks once per second to redraw the server clock from UTC plus the current offset.
        /// </summary>
        private readonly System.Windows.Forms.Timer _clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly ServerStatusCard _loginCard;
        private readonly ServerStatusCard _gameCard;
        private readonly Label _serverClock;
        private readonly Label _serverDate;
        private readonly Panel _ratesPanel;
        private List<RateEntry> _rates;
        /// <summary>
        /// Minutes east of UTC for the displayed server clock; negative values are west, for
        /// example -180 shows as GMT-3.
        /// </summary>
        private int _serverOffsetMinutes;
        private string _serverTimeLabel;
        private string _websiteUrl;
        private string _discordUrl;
        private string _premiumUrl;
        private string _registerUrl;
        private Image _discordIcon;
        private Image _background;
        private Image _brandMark;
        private Point _dragStart;
        private bool _dragging;
        /// <summary>
        /// True while CheckAndUpdateAsync runs; it blocks a second run and blocks LaunchGame.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True once the launcher considers the client playable; LaunchGame refuses to start while
        /// it is false.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Prevents queuing more than one deferred layout restore for a single un-minimize.
        /// </summary>
        private bool _restoreScheduled;
        private FormWindowState _lastWindowState;
        /// <summary>
        /// Description of the process or file that made IsGameRunning return true, used in status
        /// and error text.
        /// </summary>
        private string _blockingClient;

        public LauncherForm(LauncherConfig config)
        {
            _config = config;
            _updater = new GameUpdater(config);
            _websiteUrl = config.WebsiteUrl;
            _discordUrl = config.DiscordUrl;
            _premiumUrl = config.PremiumUrl;
            _registerUrl = config.RegisterUrl;
            // An empty configured list falls back to the built-in rates so the grid is never blank
            // at startup.
            _rates = config.Rates.Count > 0 ? config.Rates : DefaultRates();
            // With no configured offset the clock uses -180 minutes; FormatOffset then labels it
            // "GMT-3" unless a label is supplied.
            _serverOffsetMinutes = config.ServerUtcOffsetMinutes ?? -180;
            _serverTimeLabel = string.IsNullOrWhiteSpace(config.ServerTimeLabel) ? FormatOffset(_serverOffsetMinutes) : config.ServerTimeLabel;
            _discordIcon = LoadEmbeddedImage("RenriZa.discord.png");

            // Scaling is off and the min and max sizes equal the client size, so the hand-placed
            // pixel bounds below never shift or stretch.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(LauncherWidth, LauncherHeight);
            MinimumSize = new Size(LauncherWidth, LauncherHeight);
            MaximumSize = new Size(LauncherWidth, LauncherHeight);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            BackColor = Color.FromArgb(11, 13, 16);
            ForeColor = Color.White;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            Font = new Font("Segoe UI", 9F);
            Text = config.ProductName + " Launcher";
            // A failed icon extraction is ignored and the window keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Relative background paths resolve against the launcher base directory; a missing or
            // unset file falls back to the embedded background.
            string backgroundImagePath = ResolveOptionalPath(config.BackgroundImage);
            if (!string.IsNullOrWhiteSpace(backgroundImagePath) && File.Exists(backgroundImagePath))
            {
                _background = Image.FromFile(backgroundImagePath);
            }
            if (_background == null)
            {
                _background = LoadEmbeddedBackground();
            }
            _brandMark = LoadEmbeddedBrandMark();
            // An embedded brand image replaces the text title; only one of the two is added.
            if (_brandMark != null)
            {
                var logo = new PictureBox { Image = _brandMark, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
                logo.SetBounds(53, 15, 104, 104);
                Controls.Add(logo);
            }
            else
            {
                var title = NewLabel(config.ProductName, 32, FontStyle.Regular, Color.FromArgb(229, 198, 132));
                title.Font = new Font("Copperplate Gothic Bold", 32, FontStyle.Regular);
                title.SetBounds(56, 31, 500, 58);
                Controls.Add(title);
            }

            var subtitle = NewLabel(config.Subtitle, 10, FontStyle.Regular, Color.FromArgb(174, 180, 188));
            subtitle.SetBounds(164, 76, 430, 24);
            Controls.Add(subtitle);

            // The form has no border, so these two buttons provide the only minimize and close
            // controls.
            var minimize = new FlatLabelButton("—", false); minimize.SetBounds(996, 20, 28, 28); minimize.Click += (s, e) => WindowState = FormWindowState.Minimized; Controls.Add(minimize);
            var closeButton = new FlatLabelButton("×", false); closeButton.SetBounds(1030, 20, 28, 28); closeButton.Click += (s, e) => Close(); Controls.Add(closeButton);

            var serverPanel = new Panel { BackColor = Color.FromArgb(150, 16, 19, 23), Location = new Point(52, 181), Size = new Size(664, 316) };
            Controls.Add(serverPanel);
            var worldLabel = NewLabel("WORLD", 9, FontStyle.Bold, Color.FromArgb(140, 148, 157)); worldLabel.SetBounds(40, 16, 200, 20); serverPanel.Controls.Add(worldLabel);
            var worldName = NewLabel("CLASSIC SERVER", 19, FontStyle.Bold, Color.White); worldName.SetBounds(38, 36, 300, 36); serverPanel.Controls.Add(worldName);
            var chronicleLabel = NewLabel("CHRONICLE", 9, FontStyle.Bold, Color.FromArgb(140, 148, 157)); chronicleLabel.SetBounds(356, 16, 200, 20); serverPanel.Controls.Add(chronicleLabel);
            Label chronicleName = NewLabel("CLASSIC 2.9", 15, FontStyle.Bold, Color.FromArgb(229, 198, 132)); chronicleName.SetBounds(354, 38, 280, 34); serverPanel.Controls.Add(chronicleName);

            _loginCard = new ServerStatusCard("LOGIN SERVER"); _loginCard.SetBounds(24, 86, 300, 68); serverPanel.Controls.Add(_loginCard);
            _gameCard = new ServerStatusCard("GAME SERVER"); _gameCard.SetBounds(340, 86, 300, 68); serverPanel.Controls.Add(_gameCard);
            var clockPanel = new Panel { BackColor = Color.FromArgb(125, 24, 28, 33) }; clockPanel.SetBounds(24, 166, 300, 132); serverPanel.Controls.Add(clockPanel);
            var timeHeader = NewLabel("SERVER TIME", 9, FontStyle.Bold, Color.FromArgb(140, 148, 157)); timeHeader.SetBounds(16, 12, 260, 20); clockPanel.Controls.Add(timeHeader);
            _serverClock = NewLabel("--:--:--", 26, FontStyle.Bold, Color.White); _serverClock.SetBounds(12, 38, 276, 50); clockPanel.Controls.Add(_serverClock);
            _serverDate = NewLabel(string.Empty, 9, FontStyle.Regular, Color.FromArgb(194, 156, 85)); _serverDate.SetBounds(16, 96, 270, 22); clockPanel.Controls.Add(_serverDate);
            // The rates panel is kept in a field because BuildRates clears and refills it when
            // launcher info arrives later.
            _ratesPanel = new Panel { BackColor = Color.FromArgb(125, 24, 28, 33) }; _ratesPanel.SetBounds(340, 166, 300, 132); serverPanel.Controls.Add(_ratesPanel);
            BuildRates();

            var menu = new Panel { BackColor = Color.FromArgb(180, 17, 20, 24), Location = new Point(742, 181), Size = new Size(286, 268) };
            Controls.Add(menu);
            // Running y position for menu rows; each AddIconLink call adds 48, so the links sit at
            // 16, 64 and 112 and the folder button at 160.
            int menuY = 16;
            AddIconLink(menu, "WEBSITE", IconKind.World, () => _websiteUrl, ref menuY);
            AddIconLink(menu, "DISCORD", IconKind.Discord, () => _discordUrl, ref menuY);
            AddIconLink(menu, "CREATE ACCOUNT", IconKind.Key, () => _registerUrl, ref menuY);
            var folderButton = new IconLinkButton("OPEN GAME FOLDER", IconKind.Folder, null); folderButton.SetBounds(24, menuY, 238, 40); folderButton.Click += (s, e) => OpenGameFolder(); menu.Controls.Add(folderButton);

            // The folder button is added directly rather than through AddIconLink, so the cursor
            // is advanced by hand, putting the patch note text at 210.
            menuY += 50;
            var patchNotes = NewLabel("Follow our Discord to see the latest patch notes.", 8.5F, FontStyle.Regular, Color.FromArgb(152, 159, 168));
            patchNotes.AutoEllipsis = false;
            patchNotes.TextAlign = ContentAlignment.MiddleCenter;
            patchNotes.Cursor = Cursors.Hand;
            patchNotes.SetBounds(16, menuY, 254, 38);
            patchNotes.MouseEnter += (s, e) => patchNotes.ForeColor = Color.FromArgb(229, 198, 132);
            patchNotes.MouseLeave += (s, e) => patchNotes.ForeColor = Color.FromArgb(152, 159, 168);
            patchNotes.Click += (s, e) => OpenUrl(_discordUrl);
            menu.Controls.Add(patchNotes);

            _statusLabel = NewLabel("Preparing launcher...", 10, FontStyle.Bold, Color.White);
            _statusLabel.SetBounds(54, 522, 754, 24); Controls.Add(_statusLabel);
            _progressLabel = NewLabel(string.Empty, 8.5F, FontStyle.Regular, Color.FromArgb(145, 152, 161));
            _progressLabel.TextAlign = ContentAlignment.MiddleRight; _progressLabel.SetBounds(210, 562, 598, 18); Controls.Add(_progressLabel);
            _progressBar = new SmoothProgressBar(); _progressBar.SetBounds(54, 552, 754, 8); Controls.Add(_progressBar);

            _repairButton = new GoldButton("FULL CHECK", false); _repairButton.SetBounds(54, 580, 145, 42);
            // The same button starts a forced full check when idle and becomes CANCEL during a
            // run. Clicking it then disables the button and cancels the linked token, and the
            // running method's finally block re-enables it.
            _repairButton.Click += async (s, e) =>
            {
                if (_busy && _operation != null)
                {
                    _repairButton.Enabled = false;
                    _statusLabel.Text = "Canceling...";
                    // The run may dispose its token source between the null check and this call,
                    // so a disposed source is tolerated.
                    try { _operation.Cancel(); } catch (ObjectDisposedException) { }
                    return;
                }
                await CheckAndUpdateAsync(true);
            };
            Controls.Add(_repairButton);

            // PLAY starts disabled; only SetReady or AllowPlayWithCurrentClient enable it, and
            // only when the game executable exists.
            _playButton = new GoldButton("PLAY", true); _playButton.SetBounds(836, 540, 192, 66); _playButton.Enabled = false; _playButton.Click += (s, e) => LaunchGame(); Controls.Add(_playButton);
            var version = NewLabel("Launcher v" + LauncherUpdater.CurrentVersion.ToString(3), 7.5F, FontStyle.Regular, Color.FromArgb(110, 117, 126));
            version.TextAlign = ContentAlignment.MiddleCenter; version.SetBounds(836, 610, 192, 18); Controls.Add(version);

            // Drawing the clock once before the timer starts keeps the "--:--:--" placeholder from
            // showing for the first second.
            UpdateServerClock();
            _clockTimer.Tick += (s, e) => UpdateServerClock();
            _clockTimer.Start();

            // Dragging works from the form's own surface; child controls receive their own mouse
            // events, so presses on them do not move the window.
            MouseDown += BeginDrag;
            MouseMove += ContinueDrag;
            MouseUp += EndDrag;
            // Runs after the window is visible so the version prompt can be owned by the form.
            // Every path of CheckLauncherAsync returns false, so the ready message, first status
            // probe and polling timer always follow.
            Shown += async (s, e) =>
            {
                if (!await CheckLauncherAsync())
                {
                    SetReady("Launcher ready · use FULL CHECK if you need to verify the client.");
                    await UpdateServerStatusAsync();
                    // The tick handler is attached only after the first probe completes, so that
                    // probe and the first tick do not overlap at startup.
                    _statusTimer.Tick += async (ts, te) => await UpdateServerStatusAsync();
                    _statusTimer.Start();
                }
            };
            // Stops timers before disposing them, cancels the root token so any running update
            // unwinds, and releases the updater and images drawn by this form.
            FormClosed += (s, e) => { _statusTimer.Stop(); _statusTimer.Dispose(); _clockTimer.Stop(); _clockTimer.Dispose(); if (_discordIcon != null) { _discordIcon.Dispose(); } _cancel.Cancel(); _updater.Dispose(); if (_background != null) { _background.Dispose(); } if (_brandMark != null) { _brandMark.Dispose(); } };
        }

        /// <summary>
        /// Records the previous window state before the base call so a Minimized-to-Normal
        /// transition can be detected after it.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            FormWindowState previousState = _lastWindowState;
            base.OnResize(e);
            _lastWindowState = WindowState;

            // WinForms can run layout while restoring from the taskbar; defer one fixed-layout pass
            // until the restore has completed.
            if (previousState == FormWindowState.Minimized && WindowState == FormWindowState.Normal &&
                !_restoreScheduled && IsHandleCreated && !IsDisposed)
            {
                _restoreScheduled = true;
                BeginInvoke(new Action(RestoreFixedLayout));
            }
        }

        /// <summary>
        /// The flag is cleared first so a later restore can schedule again. The pass is skipped if
        /// the form closed or was minimized again before this posted call ran.
        /// </summary>
        private void RestoreFixedLayout()
        {
            _restoreScheduled = false;
            if (IsDisposed || Disposing || WindowState != FormWindowState.Normal)
            {
                return;
            }

            SuspendLayout();
            // Only reassigns the size when it drifted, then forces layout, a full invalidate and
            // an immediate repaint of the children.
            if (ClientSize != new Size(LauncherWidth, LauncherHeight))
            {
                ClientSize = new Size(LauncherWidth, LauncherHeight);
            }
            PerformLayout();
            ResumeLayout(true);
            Invalidate(true);
            Update();
        }

        /// <summary>
        /// Paints in layers: a dark diagonal gradient, the cover-cropped background at reduced
        /// opacity, a dark wash, a faint gold polygon at the top right and a divider line under the
        /// header.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var bounds = ClientRectangle;
            // A zero-sized client area, as while minimized, would give the gradient brush an empty
            // rectangle, so painting stops early.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            using (var gradient = new LinearGradientBrush(bounds, Color.FromArgb(23, 27, 32), Color.FromArgb(8, 10, 13), 18F))
            {
                e.Graphics.FillRectangle(gradient, bounds);
            }
            if (_background != null)
            {
                Rectangle source = GetCoverSourceRectangle(_background, bounds);
                using (var attributes = new ImageAttributes())
                {
                    // Matrix33 scales the alpha channel, so the background is drawn at 45% opacity
                    // over the gradient.
                    var matrix = new ColorMatrix { Matrix33 = 0.45F };
                    attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                    e.Graphics.DrawImage(_background, bounds, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                }
                using (var shade = new SolidBrush(Color.FromArgb(72, 5, 7, 10)))
                {
                    e.Graphics.FillRectangle(shade, bounds);
                }
            }
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath())
            {
                // Polygon coordinates are absolute pixels tied to the fixed launcher size, running
                // from the top edge down the right side.
                path.AddPolygon(new[] { new Point(560, 0), new Point(LauncherWidth, 0), new Point(LauncherWidth, 480), new Point(830, 330) });
                using (var glow = new SolidBrush(Color.FromArgb(24, 181, 135, 67))) { e.Graphics.FillPath(glow, path); }
            }
            using (var line = new Pen(Color.FromArgb(70, 191, 153, 86), 1F)) { e.Graphics.DrawLine(line, 52, 126, 1028, 126); }
        }

        /// <summary>
        /// Eight entries, exactly filling the four-row, two-column grid that BuildRates draws.
        /// </summary>
        private static List<RateEntry> DefaultRates()
        {
            return new List<RateEntry> { new RateEntry { Name = "EXP", Value = "x3" }, new RateEntry { Name = "SP", Value = "x3" }, new RateEntry { Name = "Adena", Value = "x2" }, new RateEntry { Name = "Drop", Value = "x1.5" }, new RateEntry { Name = "Spoil", Value = "x1.5" }, new RateEntry { Name = "Raid Drop", Value = "x1.5" }, new RateEntry { Name = "Quest EXP", Value = "x1.5" }, new RateEntry { Name = "Quest SP", Value = "x1.5" } };
        }
        /// <summary>
        /// Rebuilds the rates panel from scratch, so it can be called again when launcher info
        /// replaces the list.
        /// </summary>
        private void BuildRates()
        {
            _ratesPanel.Controls.Clear();
            var header = NewLabel("RATES", 9, FontStyle.Bold, Color.FromArgb(140, 148, 157));
            header.SetBounds(16, 12, 260, 20); _ratesPanel.Controls.Add(header);
            // Null entries are skipped and at most eight are shown, which is the most the
            // 132-pixel panel holds in four rows.
            List<RateEntry> shown = ((_rates ?? new List<RateEntry>()).Where(x => x != null).Take(8)).ToList();
            for (int i = 0; i < shown.Count; i++)
            {
                // Entries alternate between two 142-pixel columns; for example index 5 gives
                // column offset 142, row 2 and y = 38 + 44 = 82.
                int column = (i % 2) * 142;
                int row = i / 2;
                int y = 38 + row * 22;
                var name = NewLabel(shown[i].Name ?? string.Empty, 9, FontStyle.Regular, Color.FromArgb(174, 180, 188));
                name.SetBounds(16 + column, y, 84, 20); _ratesPanel.Controls.Add(name);
                var value = NewLabel(shown[i].Value ?? string.Empty, 9, FontStyle.Bold, Color.FromArgb(229, 198, 132));
                // The value label starts 84 pixels right of the name label, matching the name
                // label's width.
                value.SetBounds(16 + column + 84, y, 52, 20); _ratesPanel.Controls.Add(value);
            }
        }

        /// <summary>
        /// Builds a GMT label from minutes: 0 gives "GMT", -180 gives "GMT-3", and 330 gives
        /// "GMT+5:30", since the minute part is added only when non-zero.
        /// </summary>
        private static string FormatOffset(int minutes)
        {
            if (minutes == 0) { return "GMT"; }
            int absolute = Math.Abs(minutes);
            string value = "GMT" + (minutes < 0 ? "-" : "+") + (absolute / 60).ToString(CultureInfo.InvariantCulture);
            if (absolute % 60 != 0) { value += ":" + (absolute % 60).ToString("00", CultureInfo.InvariantCulture); }
            return value;
        }

        private void UpdateServerClock()
        {
            if (IsDisposed) { return; }
            // The server time comes from UTC plus the configured offset, not from the local clock,
            // so local time zone settings do not affect it.
            DateTime now = DateTime.UtcNow.AddMinutes(_serverOffsetMinutes);
            _serverClock.Text = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            // Gives text such as "MON, JAN 06 2025 · GMT-3", using invariant culture so names stay
            // English on any system locale.
            _serverDate.Text = now.ToString("ddd, MMM dd yyyy", CultureInfo.InvariantCulture).ToUpperInvariant() + " · " + _serverTimeLabel;
        }

        /// <summary>
        /// The URL is a delegate read at click time, so links pick up URLs that CheckLauncherAsync
        /// replaces after startup. The y cursor is advanced by 48 for the next row.
        /// </summary>
        private void AddIconLink(Control parent, string text, IconKind icon, Func<string> url, ref int y)
        {
            var button = new IconLinkButton(text, icon, icon == IconKind.Discord ? _discordIcon : null);
            button.SetBounds(24, y, 238, 40);
            button.Click += (s, e) =>
            {
                string target = url();
                if (string.IsNullOrWhiteSpace(target))
                {
                    // A blank URL shows a placeholder instead; "CREATE ACCOUNT" becomes "Create
                    // account: coming soon."
                    _statusLabel.Text = text.Substring(0, 1) + text.Substring(1).ToLowerInvariant() + ": coming soon.";
                    return;
                }
                OpenUrl(target);
            };
            parent.Controls.Add(button);
            y += 48;
        }

        private void OpenGameFolder()
        {
            try
            {
                string root = _config.ResolveGameRoot();
                // The root is quoted so folders with spaces reach Explorer as one argument; any
                // failure is reported in the status line.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + root + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _statusLabel.Text = "Could not open the game folder: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the decoded image into a new Bitmap so the resource stream can be closed; GDI+
        /// images made from a stream otherwise need that stream kept open. Any failure yields null.
        /// </summary>
        private static Image LoadEmbeddedImage(string resourceName)
        {
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null) { return null; }
                    using (Image image = Image.FromStream(stream)) { return new Bitmap(image); }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing host or non-positive login port marks both cards as not configured. Otherwise
        /// both ports are probed at once, since both tasks start before either is awaited. Results
        /// are applied only if the form still exists.
        /// </summary>
        private async Task UpdateServerStatusAsync()
        {
            if (string.IsNullOrWhiteSpace(_config.ServerHost) || _config.ServerPort <= 0)
            {
                _loginCard.SetUnknown("NOT CONFIGURED");
                _gameCard.SetUnknown("NOT CONFIGURED");
                return;
            }
            if (_checkingServer || IsDisposed) { return; }
            _checkingServer = true;
            try
            {
                Task<long> loginTask = MeasureAsync(_config.ServerHost, _config.ServerPort);
                Task<long> gameTask = MeasureAsync(_config.ServerHost, _config.GamePort);
                long login = await loginTask;
                long game = await gameTask;
                if (IsDisposed) { return; }
                _loginCard.SetResult(login);
                _gameCard.SetResult(game);
            }
            finally
            {
                _checkingServer = false;
            }
        }

        /// <summary>
        /// Makes two connect attempts, each capped at 3 seconds, and returns the fastest successful
        /// time in milliseconds, or -1 if neither connected.
        /// </summary>
        private static async Task<long> MeasureAsync(string host, int port)
        {
            long best = -1;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        var stopwatch = Stopwatch.StartNew();
                        Task connect = client.ConnectAsync(host, port);
                        Task first = await Task.WhenAny(connect, Task.Delay(3000));
                        // A timeout abandons this attempt; leaving the using block disposes the
                        // client before the next try.
                        if (first != connect) { continue; }
                        await connect;
                        stopwatch.Stop();
                        // Clamped to at least 1 so a sub-millisecond connect still counts as
                        // reachable, since -1 is the only unreachable value.
                        long value = Math.Max(1, stopwatch.ElapsedMilliseconds);
                        best = best < 0 ? value : Math.Min(best, value);
                    }
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// Runs the update pipeline: load manifest, scan local files (hashing everything when
        /// forceRepair is true), check disk space, confirm the game is still closed, then download.
        /// Cancellation and failures leave PLAY usable if the executable exists. The finally block
        /// always restores the button and clears the busy state.
        /// </summary>
        private async Task CheckAndUpdateAsync(bool forceRepair)
        {
            if (_busy) { return; }
            // Files cannot be replaced while the client runs from the game folder, so the run is
            // refused up front with the blocking process in red.
            if (IsGameRunning())
            {
                _statusLabel.Text = "Close the game before running FULL CHECK: " + (_blockingClient ?? "L2.exe");
                _statusLabel.ForeColor = Color.FromArgb(235, 112, 100);
                return;
            }
            _busy = true; _ready = false; _playButton.Enabled = false; _repairButton.Text = "CANCEL"; _repairButton.Enabled = true;
            _statusLabel.ForeColor = Color.White;
            // Linking to the root token means closing the form also cancels this run, not only the
            // CANCEL button.
            using (var operation = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token))
            {
                _operation = operation;

                try
            {
                // With no usable manifest URL the client is marked ready without any scan.
                if (_config.ManifestUrls.Length == 0 || _config.ManifestUrls.All(string.IsNullOrWhiteSpace)) { SetReady("Launcher ready — configure a manifest URL to enable updates."); return; }
                _statusLabel.Text = forceRepair ? "Running full client check..." : "Checking for updates...";
                var progress = new Progress<ProgressInfo>(UpdateProgress);
                PatchManifest manifest = await _updater.LoadManifestAsync(operation.Token);
                List<PendingFile> pending = await _updater.ScanAsync(manifest, progress, operation.Token, forceRepair);
                if (pending.Count > 0)
                {
                    EnsureDiskSpace(_updater.GetRequiredDiskSpace(pending));
                    // Checked again because the scan can take long enough for the game to be
                    // started in the meantime; the exception lands in the failure branch below.
                    if (IsGameRunning()) { throw new InvalidOperationException("close the game (" + (_blockingClient ?? "L2.exe") + ") and run FULL CHECK again."); }
                    _statusLabel.Text = "Updating " + pending.Count + " file(s)...";
                    await _updater.DownloadAsync(manifest, pending, progress, operation.Token);
                }
                // Forces the bar full even when nothing was downloaded and the scan reported no
                // bytes.
                _progressBar.Value = 100;
                SetReady("Client is up to date · version " + (manifest.Version ?? "current"));
            }
            catch (OperationCanceledException)
            {
                // The form may already be disposed when the root token was cancelled on close, so
                // no controls are touched then.
                if (IsDisposed) { return; }
                _statusLabel.Text = "Update canceled · run FULL CHECK to continue (downloads resume).";
                _progressLabel.Text = "CANCELED";
                AllowPlayWithCurrentClient();
            }
            catch (Exception ex)
            {
                if (IsDisposed) { return; }
                _statusLabel.Text = "Update failed: " + ex.Message;
                _statusLabel.ForeColor = Color.FromArgb(235, 112, 100);
                _progressLabel.Text = "TRY AGAIN";
                AllowPlayWithCurrentClient();
            }
            finally
            {
                // Cleared before the using block disposes the source, so the cancel click handler
                // stops seeing a source about to be disposed.
                _operation = null;
                _busy = false;
                if (!IsDisposed)
                {
                    _repairButton.Text = "FULL CHECK";
                    _repairButton.Enabled = true;
                }
            }
            }
        }

        /// <summary>
        /// After a canceled or failed run the existing client can still be played, but only if its
        /// executable is on disk.
        /// </summary>
        private void AllowPlayWithCurrentClient()
        {
            _ready = File.Exists(GetGameExecutablePath());
            _playButton.Enabled = _ready;
        }

        /// <summary>
        /// Looks for a client process whose executable sits in this launcher's game directory,
        /// under the configured name and two fixed names. Processes elsewhere are ignored. If some
        /// process path could not be read, an exclusive open of the game executable decides
        /// instead.
        /// </summary>
        private bool IsGameRunning()
        {
            _blockingClient = null;
            // The trailing separator is trimmed on both sides so directory strings compare equal
            // regardless of how the path ended.
            string gameDirectory = Path.GetFullPath(Path.GetDirectoryName(GetGameExecutablePath()))
                .TrimEnd(Path.DirectorySeparatorChar);

            var names = new List<string>();
            names.Add(Path.GetFileNameWithoutExtension(_config.GameExecutable));
            // The fixed fallback name is added only when the configured name differs, so a process
            // is not matched twice.
            if (!names.Contains("L2", StringComparer.OrdinalIgnoreCase)) { names.Add("L2"); }
            names.Add("L2.bin");

            bool inaccessible = false;
            foreach (string name in names)
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    // Every Process returned is disposed, including the one matched before the
                    // early return.
                    using (process)
                    {
                        try
                        {
                            string path = GetProcessPath(process);
                            if (string.IsNullOrEmpty(path)) { inaccessible = true; continue; }
                            string running = Path.GetFullPath(Path.GetDirectoryName(path)).TrimEnd(Path.DirectorySeparatorChar);
                            if (string.Equals(running, gameDirectory, StringComparison.OrdinalIgnoreCase))
                            {
                                _blockingClient = path + " (PID " + process.Id + ")";
                                return true;
                            }
                        }
                        catch { inaccessible = true; }
                    }
                }
            }
            // The exclusive-open test runs only when a same-named process's path was unreadable,
            // so unrelated locked files do not block updates.
            if (inaccessible && IsGameExecutableInUse())
            {
                _blockingClient = GetGameExecutablePath() + " (in use)";
                return true;
            }
            return false;
        }

        /// <summary>
        /// First asks Windows for the image path through a handle opened with the
        /// limited-information right; size goes in as the buffer capacity and comes back as the
        /// number of characters written. If that fails it falls back to MainModule, and returns
        /// null if both fail.
        /// </summary>
        private static string GetProcessPath(Process process)
        {
            const int limitedInformation = 0x1000;
            IntPtr handle = NativeMethods.OpenProcess(limitedInformation, false, process.Id);
            if (handle != IntPtr.Zero)
            {
                try
                {
                    var builder = new System.Text.StringBuilder(1024);
                    int size = builder.Capacity;
                    if (NativeMethods.QueryFullProcessImageName(handle, 0, builder, ref size))
                    {
                        return builder.ToString(0, size);
                    }
                }
                finally { NativeMethods.CloseHandle(handle); }
            }
            try { return process.MainModule.FileName; }
            catch { return null; }
        }

        /// <summary>
        /// Opening the executable for read/write with no sharing fails with an IOException while a
        /// running process holds it, which counts as in use. Access denial means the test cannot
        /// tell, and counts as not in use.
        /// </summary>
        private bool IsGameExecutableInUse()
        {
            string path = GetGameExecutablePath();
            if (!File.Exists(path)) { return false; }
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                return false;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return true; }
        }

        /// <summary>
        /// Throws an IOException that CheckAndUpdateAsync shows as "Update failed" when free space
        /// is below the required bytes. A root that DriveInfo rejects, such as a network path,
        /// skips the check; a drive that is not ready skips it too.
        /// </summary>
        private void EnsureDiskSpace(long required)
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_config.ResolveGameRoot())));
                if (drive.IsReady && drive.AvailableFreeSpace < required)
                {
                    throw new IOException("not enough disk space (" + FormatBytes(required) + " needed, " + FormatBytes(drive.AvailableFreeSpace) + " free).");
                }
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Called on the UI thread through Progress, so it can set controls directly.
        /// </summary>
        private void UpdateProgress(ProgressInfo info)
        {
            _statusLabel.Text = info.Message;
            if (info.TotalBytes > 0)
            {
                // Byte progress is computed in 64-bit and clamped to 0–100; for example 512 of
                // 2048 bytes gives 25.
                _progressBar.Value = (int)Math.Max(0, Math.Min(100, info.CompletedBytes * 100L / info.TotalBytes));
            }
            // While scanning only a file count and percentage are shown. While downloading it
            // shows files, bytes, speed (or "waiting" at zero speed) and, when an estimate exists,
            // time left. No files gives blank text.
            _progressLabel.Text = info.TotalFiles <= 0 ? string.Empty :
                (info.IsScanning ? info.CompletedFiles + "/" + info.TotalFiles + " files · " + Math.Max(0, Math.Min(100, info.CompletedFiles * 100 / info.TotalFiles)) + "%" :
                info.CompletedFiles + "/" + info.TotalFiles + " files · " + FormatBytes(info.CompletedBytes) + "/" + FormatBytes(info.TotalBytes) +
                (info.BytesPerSecond > 0 ? " · " + FormatBytes((long)info.BytesPerSecond) + "/s" : " · waiting") +
                (info.SecondsRemaining >= 0 ? " · " + FormatDuration(info.SecondsRemaining) + " left" : string.Empty));
        }

        /// <summary>
        /// Marks the launcher ready even if the executable is missing; PLAY is enabled only when it
        /// exists, and LaunchGame checks again.
        /// </summary>
        private void SetReady(string message)
        {
            _ready = true;
            _statusLabel.Text = message;
            _statusLabel.ForeColor = Color.White;
            _progressLabel.Text = "READY";
            _progressBar.Value = 100;
            _playButton.Enabled = File.Exists(GetGameExecutablePath());
        }

        /// <summary>
        /// Starts the executable with the configured arguments, using its own folder as the working
        /// directory. It then minimizes the launcher, and any start failure is shown in an error
        /// box.
        /// </summary>
        private void LaunchGame()
        {
            if (!_ready || _busy) { return; }
            string executable = GetGameExecutablePath();
            if (!File.Exists(executable)) { MessageBox.Show("Game executable was not found:\r\n" + executable, _config.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try
            {
                // The working directory is the executable's folder so the client finds files
                // relative to itself.
                Process.Start(new ProcessStartInfo { FileName = executable, Arguments = _config.LaunchArguments ?? string.Empty, WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = true });
                WindowState = FormWindowState.Minimized;
            }
            catch (Exception exception)
            {
                MessageBox.Show("Could not start the game.\r\n\r\n" + exception.Message, _config.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Combines the resolved game root with the configured executable; an absolute
        /// GameExecutable replaces the root in Path.Combine.
        /// </summary>
        private string GetGameExecutablePath()
        {
            return Path.GetFullPath(Path.Combine(_config.ResolveGameRoot(), _config.GameExecutable));
        }

        private void AddLink(string text, Func<string> url, int x)
        {
            var link = new FlatLabelButton(text, true); link.SetBounds(x, 73, 82, 30);
            link.Click += (s, e) => OpenUrl(url());
            Controls.Add(link);
        }

        /// <summary>
        /// Only absolute http and https URLs are opened, and they are trimmed first; anything else
        /// is silently ignored, as are shell launch errors.
        /// </summary>
        private static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) { return; }
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) { return; }
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        private static Label NewLabel(string text, float size, FontStyle style, Color color)
        {
            return new Label { Text = text, Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent, AutoEllipsis = true };
        }

        /// <summary>
        /// Uses binary units: 1536 gives "1.5 KB", and the GB tier shows two decimals.
        /// </summary>
        private static string FormatBytes(long value)
        {
            if (value < 1024) { return value + " B"; }
            if (value < 1024L * 1024) { return (value / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB"; }
            if (value < 1024L * 1024 * 1024) { return (value / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"; }
            return (value / 1024.0 / 1024 / 1024).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        /// <summary>
        /// Rounds up to whole seconds, negatives count as zero: 125 gives "2m 05s", and 3725 gives
        /// "1h 02m", dropping seconds once hours appear.
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            long total = (long)Math.Ceiling(Math.Max(0, seconds));
            if (total < 60) return total + "s";
            if (total < 3600) return (total / 60) + "m " + (total % 60).ToString("00", CultureInfo.InvariantCulture) + "s";
            return (total / 3600) + "h " + ((total % 3600) / 60).ToString("00", CultureInfo.InvariantCulture) + "m";
        }

        /// <summary>
        /// Fetches launcher info on the root token. On success it overrides rates, clock offset and
        /// URLs, then offers the download page when a newer version is reported. Fetch errors or a
        /// null result leave the configured values in place.
        /// </summary>
        private async Task<bool> CheckLauncherAsync()
        {
            LauncherInfo info;
            try
            {
                _statusLabel.Text = "Checking launcher...";
                info = await _updater.LoadLauncherInfoAsync(_cancel.Token);
            }
            catch { return false; }
            if (info == null) { return false; }
            // Rates are replaced only when at least one non-null entry has a name, so an empty or
            // blank list keeps the current grid.
            if (info.Rates != null && info.Rates.Any(x => x != null && !string.IsNullOrWhiteSpace(x.Name)))
            {
                _rates = info.Rates;
                BuildRates();
            }
            // A server-supplied offset resets the label to its GMT form; an explicit label on the
            // next line then takes priority.
            if (info.ServerUtcOffsetMinutes != null)
            {
                _serverOffsetMinutes = info.ServerUtcOffsetMinutes.Value;
                _serverTimeLabel = FormatOffset(_serverOffsetMinutes);
            }
            if (!string.IsNullOrWhiteSpace(info.ServerTimeLabel)) { _serverTimeLabel = info.ServerTimeLabel; }
            UpdateServerClock();
            if (!string.IsNullOrWhiteSpace(info.PremiumUrl)) { _premiumUrl = info.PremiumUrl; }
            if (!string.IsNullOrWhiteSpace(info.RegisterUrl)) { _registerUrl = info.RegisterUrl; }
            if (!string.IsNullOrWhiteSpace(info.WebsiteUrl)) { _websiteUrl = info.WebsiteUrl; }
            if (!string.IsNullOrWhiteSpace(info.DiscordUrl)) { _discordUrl = info.DiscordUrl; }
            // The prompt does not block updating or playing; declining keeps using this launcher.
            if (LauncherUpdater.IsNewer(info))
            {
                // Without a download URL the website link is offered instead, and nothing opens if
                // both are blank.
                string url = !string.IsNullOrWhiteSpace(info.DownloadUrl) ? info.DownloadUrl : _websiteUrl;
                _statusLabel.Text = "A new launcher (v" + info.Version.Trim() + ") is available on our website.";
                DialogResult answer = MessageBox.Show(this,
                    "A new version of the RenriZa launcher is available (v" + info.Version.Trim() + ").\r\n" +
                    "You are using v" + LauncherUpdater.CurrentVersion.ToString(3) + ".\r\n\r\n" +
                    "Do you want to open the download page now?\r\n" +
                    "(The game will still be updated and can be played with this launcher.)",
                    _config.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (answer == DialogResult.Yes && !string.IsNullOrWhiteSpace(url)) { OpenUrl(url); }
            }
            await Task.Yield();
            return false;
        }
        /// <summary>
        /// Relative paths resolve against the launcher base directory rather than the current
        /// working directory.
        /// </summary>
        private static string ResolveOptionalPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) { return null; }
            if (!Path.IsPathRooted(path)) { return Path.Combine(LauncherConfig.BaseDirectory, path); }
            return path;
        }

        /// <summary>
        /// Returns null when the resource is absent; the copy into a Bitmap lets the stream close.
        /// </summary>
        private static Image LoadEmbeddedBackground()
        {
            using (Stream stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("DorlaRex.secret.jpg"))
            {
                if (stream == null) { return null; }
                using (Image image = Image.FromStream(stream)) { return new Bitmap(image); }
            }
        }

        private static Image LoadEmbeddedBrandMark()
        {
            using (Stream stream = typeof(LauncherForm).Assembly.GetManifestResourceStream("RenriZa.brand.png"))
            {
                if (stream == null) { return null; }
                using (Image image = Image.FromStream(stream)) { return new Bitmap(image); }
            }
        }
        /// <summary>
        /// Picks the centered part of the image that matches the destination's aspect ratio, so the
        /// drawn background fills the window like CSS cover without distortion. Invalid sizes give
        /// an empty rectangle.
        /// </summary>
        private static Rectangle GetCoverSourceRectangle(Image image, Rectangle destination)
        {
            if (image == null || image.Width <= 0 || image.Height <= 0 || destination.Width <= 0 || destination.Height <= 0)
            {
                return Rectangle.Empty;
            }
            float imageRatio = (float)image.Width / image.Height;
            float destinationRatio = (float)destination.Width / destination.Height;
            if (imageRatio > destinationRatio)
            {
                // An image wider than the window loses its sides: a 1920x1080 image for 1080x650
                // keeps width round(1080 × 1.6615) = 1794, starting at x = 63.
                int sourceWidth = (int)Math.Round(image.Height * destinationRatio);
                return new Rectangle((image.Width - sourceWidth) / 2, 0, sourceWidth, image.Height);
            }
            // An image taller than the window loses top and bottom by the same centering rule.
            int sourceHeight = (int)Math.Round(image.Width / destinationRatio);
            return new Rectangle(0, (image.Height - sourceHeight) / 2, image.Width, sourceHeight);
        }

        /// <summary>
        /// Drag uses only the left button and stores the grab point in client coordinates.
        /// </summary>
        private void BeginDrag(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { return; }
            _dragging = true;
            _dragStart = e.Location;
        }

        private void ContinueDrag(object sender, MouseEventArgs e)
        {
            if (!_dragging) { return; }
            // Moves the window by the cursor's offset from the grab point, keeping that point
            // under the cursor.
            Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y);
        }

        private void EndDrag(object sender, MouseEventArgs e) { _dragging = false; }
    }
}
