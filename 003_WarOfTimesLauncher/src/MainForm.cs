/*
 * Builds the borderless launcher window at fixed 96-DPI coordinates and runs the update pass that
 * ends in one of three ways: PLAY is enabled, an update is downloaded and applied, or the status
 * line says why neither happened. The constructor fills the notes and links from cached feed
 * files. OnShown starts two timers, finds the game, queries the lobby and starts RefreshAsync.
 * RefreshAsync and RepairAsync share the _busy flag, so only one of them runs at a time. _closing
 * stops late async continuations from touching controls, and Show is the single writer of the
 * status line, detail line and progress bar.
 */
using WoT.Launcher.Logic;
using WoT.Settings;

namespace WarOfTimes.Launcher;

/// <summary>
/// The launcher window redrawn around the game: era banner, what's new, a server light and the
/// day's links, with one large PLAY button and a status line that carries the update.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Passed to CheckAsync for each candidate feed. Describe turns a TimeoutException into "(timed
    /// out)" in the can't-reach message.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// 30 minutes is 1,800,000 ms, which fits the int Interval. The tick only refreshes when
    /// nothing is busy and PLAY is enabled.
    /// </summary>
    private static readonly TimeSpan RecheckEvery = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan StatusEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Banners.Next returns an index into this array, and the name at that index builds both the
    /// resource name ("banner_" + name + ".png") and the era text, e.g. "THE MEDIEVAL ERA".
    /// </summary>
    private static readonly string[] Eras = ["ancient", "medieval"];

    private readonly LauncherSettings _settings;
    private readonly string[] _gameArgs;
    /// <summary>
    /// _justUpdated only changes the up-to-date message. _autoPlay makes FinishReady start the game
    /// at once, and it survives an update restart as --play.
    /// </summary>
    private readonly bool _justUpdated;
    private readonly bool _autoPlay;

    private readonly Banner _banner;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly ThinProgress _bar;
    private readonly RichTextBox _notes;
    private readonly StatusCard _server;
    private readonly FlatButton _discord;
    private readonly FlatButton _bugs;
    private readonly FlatButton _replays;
    private readonly FlatButton _play;

    /// <summary>
    /// Null when GameLocator finds no game. It gates PLAY, GameRunning and Play, and it is looked
    /// up again on show, on each refresh and after a repair.
    /// </summary>
    private string? _gameExe;
    /// <summary>
    /// Null when the launcher is not installed (a build folder). RepairAsync then refuses to run
    /// and the banner reads "Development build".
    /// </summary>
    private string? _installedVersion;
    /// <summary>
    /// The feed that last answered. RepairAsync downloads from it.
    /// </summary>
    private string _feed = Feeds.Default;
    /// <summary>
    /// True while a refresh or repair runs. Both check it on entry, and OpenSettings does nothing
    /// while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once, when closing starts. Every continuation that runs after an await checks it before
    /// changing controls.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// The click handlers read this field at click time, so a later ApplyLinks takes effect without
    /// rewiring them.
    /// </summary>
    private Links _links = new();

    /// <summary>
    /// WinForms timers tick on the UI thread, so their handlers can touch controls directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _recheck = new() { Interval = (int)RecheckEvery.TotalMilliseconds };
    private readonly System.Windows.Forms.Timer _statusTimer = new() { Interval = (int)StatusEvery.TotalMilliseconds };

    public MainForm(LauncherSettings settings, string[] gameArgs, bool justUpdated, bool autoPlay)
    {
        _settings = settings;
        _gameArgs = gameArgs;
        _justUpdated = justUpdated;
        _autoPlay = autoPlay;

        SuspendLayout();
        // Every bounds value below is written for 96 DPI, and Dpi mode scales it to the monitor.
        // This is why Banner divides its font sizes back out of DeviceDpi.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        Text = "War of Times";
        ClientSize = new Size(1000, 660);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Fonts.Body(10F);
        DoubleBuffered = true;

        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Same era for the whole session, new pick on every launch. The saved index is only the
        // "don't repeat" memory.
        int pick = Banners.Next(_settings.LastBanner, Eras.Length);
        // Saved at once, so the next launch avoids this era even if this window closes before
        // anything else is saved.
        _settings.LastBanner = pick;
        _settings.Save(LauncherSettings.DefaultPath);

        // The banner is inset one pixel on the top, left and right so the 1px outline drawn in
        // OnPaint stays visible there. Its width of 998 gives Banner a widthScale of exactly 1 at
        // 96 DPI.
        _banner = new Banner(LoadBanner(Eras[pick]), "THE " + Eras[pick].ToUpperInvariant() + " ERA")
        {
            Bounds = new Rectangle(1, 1, 998, 330),
        };
        // The window has no title bar, so the banner is the drag handle.
        _banner.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                Theme.DragWindow(this);
            }
        };

        // The three buttons are placed right to left in 46-pixel steps and are children of the
        // banner, so they sit over its art.
        var close = new GlyphButton("\uE8BB", "Close") { Bounds = new Rectangle(952, 0, 46, 34), Danger = true };
        close.Click += (_, _) => Close();
        var minimise = new GlyphButton("\uE921", "Minimise") { Bounds = new Rectangle(906, 0, 46, 34) };
        minimise.Click += (_, _) => WindowState = FormWindowState.Minimized;
        var settingsButton = new GlyphButton("\uE713", "Settings") { Bounds = new Rectangle(860, 0, 46, 34) };
        settingsButton.Click += (_, _) => OpenSettings();
        _banner.Controls.AddRange([close, minimise, settingsButton]);
        Controls.Add(_banner);

        Controls.Add(Heading("WHAT'S NEW", new Rectangle(32, 344, 300, 22)));

        // The frame's padding keeps the text off its border.
        var notesFrame = new Panel
        {
            BackColor = Theme.Panel,
            Bounds = new Rectangle(32, 370, 604, 192),
            Padding = new Padding(16, 12, 8, 12),
        };
        // The outline is drawn at Width - 1 and Height - 1 because DrawRectangle covers one pixel
        // beyond the size it is given.
        notesFrame.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawRectangle(pen, 0, 0, notesFrame.Width - 1, notesFrame.Height - 1);
        };
        // TabStop is false, which keeps keyboard focus off the read-only notes.
        _notes = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Panel,
            ForeColor = Theme.Text,
            Font = Fonts.Body(10F),
            DetectUrls = false,
            TabStop = false,
        };
        notesFrame.Controls.Add(_notes);
        Controls.Add(notesFrame);

        Controls.Add(Heading("ONLINE", new Rectangle(660, 344, 300, 22)));
        _server = new StatusCard { Bounds = new Rectangle(660, 370, 308, 72) };
        Controls.Add(_server);

        _discord = LinkButton("Discord", "\uE8BD", new Rectangle(660, 452, 308, 32));
        // ApplyLinks enables this button only when _links.Discord is not null. The same holds for
        // the bug button.
        _discord.Click += (_, _) => Folders.OpenLink(_links.Discord);
        _bugs = LinkButton("Report a bug", "\uEBE8",  new Rectangle(660, 491, 308, 32));
        _bugs.Click += (_, _) => Folders.OpenLink(_links.Bugs);
        _replays = LinkButton("Replays folder", "\uE8B7",  new Rectangle(660, 530, 308, 32));
        _replays.Click += (_, _) => Folders.Open(Folders.Replays);
        Controls.AddRange([_discord, _bugs, _replays]);

        Controls.Add(new Panel { BackColor = Theme.Border, Bounds = new Rectangle(32, 578, 936, 1) });

        // The status line is the layout's single point of truth for how far along things are.
        _status = MakeLabel("Checking for updates…", Fonts.Body(12.5F, FontStyle.Bold), Theme.Text,
            new Rectangle(32, 590, 680, 26));

        // Value -1 matches the "Checking for updates…" text, which Show also pairs with -1.
        _bar = new ThinProgress { Bounds = new Rectangle(34, 620, 640, 5), Value = -1 };
        _detail = MakeLabel("", Fonts.Body(9.5F), Theme.Muted, new Rectangle(32, 630, 700, 22));

        // Enabled is set to true only in FinishReady, in the refresh error path and at the end of
        // a repair, and each of these also requires a known, not-running game.
        _play = new FlatButton
        {
            Text = "PLAY",
            Primary = true,
            Align = ContentAlignment.MiddleCenter,
            Font = Fonts.Title(17F),
            Bounds = new Rectangle(768, 592, 200, 52),
            Enabled = false,
        };
        _play.Click += (_, _) => Play();
        Controls.AddRange([_status, _bar, _detail, _play]);

        // Both handlers are async void lambdas. The re-check is skipped while a pass runs and
        // whenever PLAY is disabled (game missing, game running, or an update waiting).
        _recheck.Tick += async (_, _) => { if (!_busy && _play.Enabled) await RefreshAsync(); };
        _statusTimer.Tick += async (_, _) => await RefreshServerAsync();

        // Linked before the first paint so neither button flashes disabled for a moment.
        ApplyLinks(Links.Parse(FeedFile.Cached("links.json")));
        // The cached copies show straight away, and LoadFeedFilesAsync replaces them once a feed
        // answers.
        ShowNotes(PatchNotes.Parse(FeedFile.Cached("patchnotes.md")));
        UpdateVersionLabel();

        ResumeLayout(performLayout: false);
    }

    /// <summary>
    /// Theme.Borderless adjusts the window's creation parameters, to go with FormBorderStyle.None.
    /// </summary>
    protected override CreateParams CreateParams => Theme.Borderless(base.CreateParams);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // This needs a window handle, so it runs here rather than in the constructor. Reading
        // _notes.Handle creates the notes box's handle if it does not exist yet.
        Theme.RoundCorners(Handle);
        Theme.DarkScrollbars(_notes.Handle);
    }

    /// <summary>
    /// Draws the 1px outline around the client area that a borderless window otherwise lacks.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    /// <summary>
    /// An async void override. RefreshAsync catches failures from the update pass itself.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _recheck.Start();
        _statusTimer.Start();

        // The game is found before the lobby query because the query is given _gameExe. That query
        // is not awaited and runs alongside the update check.
        _gameExe = GameLocator.Find(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("WOT_GAME_EXE"));
        RefreshServerAsync();
        await RefreshAsync();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Set first, so awaits still in flight see it on their next check.
        _closing = true;
        _recheck.Stop();
        _statusTimer.Stop();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// One pass over the update feeds, then either the installed version or an update.
    /// </summary>
    private async Task RefreshAsync()
    {
        // A refresh asked for while another refresh or a repair runs is dropped, not queued.
        if (_busy)
        {
            return;
        }

        _busy = true;
        _play.Enabled = false;

        try
        {
            await RefreshCoreAsync();
        }
        catch (Exception e)
        {
            LauncherLog.Write("Refresh failed", e);
            if (!_closing)
            {
                Show("Something went wrong while checking for updates", Theme.Bad, e.Message, progress: -2);
                // A failed check still enables PLAY when the game is present and not running.
                _play.Enabled = _gameExe is not null && !GameRunning();
            }
        }
        finally
        {
            // Clears the flag on every path, including the early returns inside RefreshCoreAsync.
            _busy = false;
        }
    }

    private async Task RefreshCoreAsync()
    {
        // Looked up again on each pass so a game that was reinstalled or repaired is picked up.
        _gameExe = GameLocator.Find(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("WOT_GAME_EXE"));

        // Candidate feed bases, tried in order. The first one whose check succeeds is used.
        IReadOnlyList<string> bases = Feeds.Candidates(_settings, Environment.GetEnvironmentVariable("WOT_FEED_URL"));

        Show("Checking for updates…", Theme.Text, "", progress: -1);

        UpdateService? service = null;
        Velopack.UpdateInfo? update = null;
        Exception? lastError = null;
        bool channelEmpty = false;

        foreach (string feed in bases)
        {
            var candidate = new UpdateService(feed, _settings.Channel);

            // Returns at the first candidate that reports no install. Its feed files are still
            // loaded so the notes and links are current.
            if (!candidate.IsInstalled)
            {
                // Nothing to compare against: never download here.
                _installedVersion = null;
                UpdateVersionLabel();
                await LoadFeedFilesAsync(feed);
                Show("Running from a build folder: updates are switched off", Theme.Muted,
                    "Install the game with the setup program to get automatic updates.", progress: -2);
                FinishReady();
                return;
            }

            // Set before the check, so the failure messages below can name the installed version.
            _installedVersion = candidate.InstalledVersion;
            UpdateVersionLabel();

            try
            {
                update = await candidate.CheckAsync(CheckTimeout);
                service = candidate;
                LauncherLog.Write($"Feed {feed} ({_settings.Channel}) reachable; installed {_installedVersion}; update {(update is null ? "none" : UpdateService.TargetVersion(update))}");
                break;
            }
            catch (Exception e)
            {
                lastError = e;
                // A 404 from any candidate marks the channel as empty, and that message wins over
                // "can't reach". For example, if feed A answers 404 and feed B times out, the user
                // sees "No versions on the beta channel yet".
                if (e is System.Net.Http.HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound })
                {
                    channelEmpty = true;
                }

                LauncherLog.Write($"Feed {feed} failed", e);
            }
        }

        // The window may have closed during the network awaits.
        if (_closing)
        {
            return;
        }

        if (service is null && channelEmpty)
        {
            Show($"No versions on the {_settings.Channel} channel yet", Theme.Muted,
                $"You can still play {(_installedVersion is null ? "the installed version" : "version " + _installedVersion)}. Switch back to Stable in Settings to get regular updates.",
                progress: -2);
            FinishReady();
            return;
        }

        if (service is null)
        {
            Show("Can't reach the update server", Theme.Bad,
                $"You can still play {(_installedVersion is null ? "the installed version" : "version " + _installedVersion)}, but online matches need everyone on the same version. {Describe(lastError)}",
                progress: -2);
            FinishReady();
            return;
        }

        await LoadFeedFilesAsync(service.Feed);

        if (_closing)
        {
            return;
        }

        // A null update means the feed answered and holds nothing newer.
        if (update is null)
        {
            Show(_justUpdated ? "Updated to version " + _installedVersion : "You're up to date", Theme.Good,
                _justUpdated ? "Ready to play." : "", progress: -2);
            FinishReady();
            return;
        }

        string target = UpdateService.TargetVersion(update);

        // An update is neither downloaded nor installed while the game is open.
        if (GameRunning())
        {
            // This path returns without FinishReady, so autoplay does not start the old version.
            // PLAY stays disabled, which also stops the timer's re-checks.
            Show($"Version {target} is available", Theme.Text,
                "Close the game, then use Check for updates in Settings to install it.", progress: -2);
            _play.Enabled = false;
            return;
        }

        // The size is shown in units of 1,048,576 bytes. For example, 52,428,800 bytes is shown as
        // "50.0 MB".
        Show($"Downloading version {target}", Theme.Text,
            $"{UpdateService.DownloadSize(update) / 1048576.0:0.0} MB", progress: 0);

        // Each progress report is passed to BeginInvoke and runs later on the UI thread, so the
        // closing check sits inside the queued action.
        await service.DownloadAsync(update, pct => BeginInvoke(() => { if (!_closing) { _bar.Value = pct; } }));

        if (_closing)
        {
            return;
        }

        Show($"Installing version {target}…", Theme.Text, "The launcher restarts by itself.", progress: -1);
        // A short pause before ApplyAndRestart, after the installing message is set.
        await Task.Delay(400);

        // These are the arguments for the restarted launcher. --just-updated selects the "Updated
        // to" message, --play keeps autoplay, and the game arguments are carried through to Play.
        var args = new List<string> { "--just-updated" };
        if (_autoPlay)
        {
            args.Add("--play");
        }
        args.AddRange(_gameArgs);

        service.ApplyAndRestart(update, [.. args]);
    }

    /// <summary>The two feed files, fetched together.</summary>
    private async Task LoadFeedFilesAsync(string feed)
    {
        // Recorded so a later repair uses the feed that answered.
        _feed = feed;

        // Both fetches start before either is awaited, so they run at the same time. Each result,
        // null included, goes straight to its parser.
        Task<string?> notes = FeedFile.FetchAsync(feed, "patchnotes.md");
        Task<string?> links = FeedFile.FetchAsync(feed, "links.json");

        ShowNotes(PatchNotes.Parse(await notes));
        ApplyLinks(Links.Parse(await links));
    }

    /// <summary>
    /// PLAY is enabled first, and the message depends on it. A missing game replaces the status
    /// line, a running game only changes the detail line, and autoplay fires only when PLAY is
    /// enabled.
    /// </summary>
    private void FinishReady()
    {
        _play.Enabled = _gameExe is not null && !GameRunning();
        if (_gameExe is null)
        {
            Show("The game files are missing", Theme.Bad, "Reinstall War of Times, or use Repair in Settings.", progress: -2);
            return;
        }

        if (!_play.Enabled)
        {
            _detail.Text = "The game is already running.";
            return;
        }

        if (_autoPlay)
        {
            Play();
        }
    }

    /// <summary>
    /// Asks the lobby server for its status.
    /// </summary>
    private async Task RefreshServerAsync()
    {
        if (_closing)
        {
            return;
        }

        // Only a card that is not already online shows "Checking…" while the lobby is asked again.
        if (_server.Status.State != LobbyState.Online)
        {
            _server.Status = ServerStatus.Checking;
        }

        // RunLobby is used when set, otherwise Lobby. The query has a six-second limit.
        ServerStatus status = await LobbyStatus.QueryAsync(_settings.RunLobby ?? _settings.Lobby, _gameExe, TimeSpan.FromSeconds(6));

        // The card is updated only if the window is still open after the await.
        if (!_closing)
        {
            _server.Status = status;
        }
    }

    private void OpenSettings()
    {
        // Settings cannot open mid-refresh or mid-repair, so the channel cannot change under a
        // running pass.
        if (_busy)
        {
            return;
        }

        using var dialog = new SettingsForm(_settings, Folders.InstallRoot, _installedVersion);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (dialog.ChannelChanged)
        {
            // Settings are saved here only when the channel changed. The banner label is refreshed
            // because it shows the channel.
            if (!_settings.Save(LauncherSettings.DefaultPath))
            {
                LauncherLog.Write("Could not save settings");
            }

            UpdateVersionLabel();
        }

        if (dialog.RepairRequested)
        {
            // Not awaited. Returning here keeps a refresh from being started alongside the repair.
            _ = RepairAsync();
            return;
        }

        if (dialog.ChannelChanged || dialog.CheckRequested)
        {
            // Refreshes after a channel switch or an explicit check request.
            _ = RefreshAsync();
        }
    }

    private async Task RepairAsync()
    {
        if (_busy)
        {
            return;
        }

        // A null installed version means a build folder, where there is no install to repair
        // against.
        if (_installedVersion is null)
        {
            Show("Repair works on an installed game", Theme.Muted, "This launcher runs from a build folder.", progress: -2);
            return;
        }

        if (GameRunning())
        {
            Show("Close the game first", Theme.Bad, "The game files can't be replaced while it runs.", progress: -2);
            return;
        }

        _busy = true;
        _play.Enabled = false;

        try
        {
            // The game files live in a "Game" folder under the launcher's base directory.
            string gameDir = Path.Combine(AppContext.BaseDirectory, "Game");

            // Each report is queued onto the UI thread. Once _busy is cleared, reports still in
            // the queue are dropped, so they cannot overwrite the final message.
            await RepairService.RunAsync(_feed, _settings.Channel, _installedVersion, gameDir, (pct, detail) =>
                BeginInvoke(() => { if (!_closing && _busy) { Show("Repairing the game files", Theme.Text, detail, pct); } }));

            // Cleared before the final Show so that any progress report still queued is ignored.
            _busy = false;
            // Looked up again because the executable may have been missing before the repair.
            _gameExe = GameLocator.Find(AppContext.BaseDirectory, Environment.GetEnvironmentVariable("WOT_GAME_EXE"));
            Show("Game files repaired", Theme.Good, $"Version {_installedVersion} is installed again.", progress: -2);
        }
        catch (Exception e)
        {
            LauncherLog.Write("Repair failed", e);
            Show("Repair didn't finish", Theme.Bad, e.Message, progress: -2);
        }
        finally
        {
            _busy = false;
            if (!_closing)
            {
                // The same enable rule used in FinishReady and the refresh error path.
                _play.Enabled = _gameExe is not null && !GameRunning();
            }
        }
    }

    private void Play()
    {
        if (_gameExe is null || _closing)
        {
            return;
        }

        try
        {
            // With UseShellExecute false, ArgumentList passes each argument as one separate
            // argument. The working directory is the game's own folder.
            var info = new System.Diagnostics.ProcessStartInfo(_gameExe)
            {
                WorkingDirectory = Path.GetDirectoryName(_gameExe)!,
                UseShellExecute = false,
            };
            foreach (string argument in _gameArgs)
            {
                info.ArgumentList.Add(argument);
            }

            // The process object is disposed at once. The launcher does not track the game, and it
            // closes itself.
            System.Diagnostics.Process.Start(info)?.Dispose();
            LauncherLog.Write("Game started: " + _gameExe);
            Close();
        }
        catch (Exception e)
        {
            LauncherLog.Write("Game did not start", e);
            Show("The game could not be started", Theme.Bad, e.Message, progress: -2);
        }
    }

    /// <summary>Whether an instance of this install is already open.</summary>
    private bool GameRunning()
    {
        if (_gameExe is null)
        {
            return false;
        }

        try
        {
            // Processes are matched first by name, e.g. "C:\Games\Foo.exe" gives "Foo", and then
            // by full path below.
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(_gameExe)))
            {
                using (process)
                {
                    try
                    {
                        // Another copy of the game in a different folder is not the same
                        // install and must not count as the game already running.
                        if (string.Equals(process.MainModule?.FileName, _gameExe, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                        return true; // process we cannot inspect—assume it could be ours
                    }
                }
            }
        }
        catch
        {
        }

        // A failure to list processes ends up here and counts as not running.
        return false;
    }

    /// <summary>
    /// Returns null when the resource is missing or unreadable, and the failure is logged. Banner
    /// then paints only its background and text.
    /// </summary>
    private static Image? LoadBanner(string era)
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("banner_" + era + ".png");
            if (stream is null)
            {
                return null;
            }

            // Image.FromStream needs its stream for the life of the image, so the image is copied
            // into a new Bitmap and both the stream and the first image can be disposed.
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (Exception e)
        {
            LauncherLog.Write("Banner " + era, e);
            return null;
        }
    }

    /// <summary>
    /// Labels have a fixed size with AutoEllipsis, so long status text is cut with an ellipsis
    /// instead of growing past the layout.
    /// </summary>
    private static Label MakeLabel(string text, Font font, Color color, Rectangle bounds) => new()
    {
        Text = text,
        Font = font,
        ForeColor = color,
        BackColor = Color.Transparent,
        Bounds = bounds,
        UseCompatibleTextRendering = true,
        AutoSize = false,
        AutoEllipsis = true,
    };

    private static Label Heading(string text, Rectangle bounds) => MakeLabel(text, Fonts.Title(10.5F), Theme.Bronze, bounds);

    private static FlatButton LinkButton(string text, string glyph, Rectangle bounds) =>
        new() { Text = text, Glyph = glyph, Bounds = bounds };

    /// <summary>
    /// A missing link disables its button with the hint "Coming soon". A bug link that is present
    /// shows "on Discord". Both buttons are invalidated so the new hints are painted.
    /// </summary>
    private void ApplyLinks(Links links)
    {
        _links = links;
        _discord.Enabled = links.Discord is not null;
        _discord.Hint = links.Discord is null ? "Coming soon" : null;
        _bugs.Enabled = links.Bugs is not null;
        _bugs.Hint = links.Bugs is null ? "Coming soon" : "on Discord";
        _discord.Invalidate();
        _bugs.Invalidate();
    }

    /// <summary>
    /// Progress -2 hides the bar. Any other value shows the bar and is passed to it as Value: -1
    /// while checking or installing, and 0 and then each percentage while downloading.
    /// </summary>
    private void Show(string status, Color tone, string detail, int progress)
    {
        if (_closing)
        {
            return;
        }

        _status.Text = status;
        _status.ForeColor = tone;
        _detail.Text = detail;
        _bar.Visible = progress > -2;
        _bar.Value = progress;
    }

    private void UpdateVersionLabel()
    {
        // Gives text like "Version 1.2.0  ·  Beta". Any channel other than "beta" reads as Stable.
        _banner.Version = (_installedVersion is null ? "Development build" : "Version " + _installedVersion)
            + "  ·  " + (_settings.Channel == "beta" ? "Beta" : "Stable");
    }

    /// <summary>
    /// Shows up to eight notes, each heading above its body.
    /// </summary>
    private void ShowNotes(IReadOnlyList<PatchNote> notes)
    {
        if (_closing)
        {
            return;
        }

        // The box is rebuilt from scratch. The SelectionFont and SelectionColor set before each
        // AppendText style the text that is appended.
        _notes.Clear();

        if (notes.Count == 0)
        {
            _notes.SelectionColor = Theme.Muted;
            _notes.AppendText("No patch notes available yet.");
            return;
        }

        // Takes only the first eight notes: a bold gold heading, a plain body, then a blank line.
        foreach (PatchNote note in notes.Take(8))
        {
            _notes.SelectionFont = Fonts.Body(10.5F, FontStyle.Bold);
            _notes.SelectionColor = Theme.Gold;
            _notes.AppendText(note.Heading + Environment.NewLine);

            _notes.SelectionFont = Fonts.Body(10F);
            _notes.SelectionColor = Theme.Text;
            _notes.AppendText(PatchNotes.ToPlainText(note.Body) + Environment.NewLine + Environment.NewLine);
        }

        // Moves the caret to the start so the box shows the top of the notes.
        _notes.Select(0, 0);
    }

    /// <summary>
    /// Gives the bracketed suffix for the can't-reach message. It is empty when no error was
    /// recorded, as when there were no candidates.
    /// </summary>
    private static string Describe(Exception? e) => e switch
    {
        null => "",
        TimeoutException => "(timed out)",
        _ => $"({e.Message})",
    };
}
