/*
 * Runs the launcher's borderless native window. At load it first checks for and stages a
 * self-update, makes sure the WebView2 runtime exists, starts the embedded local host on a
 * background task, then loads the configured frontend and waits for the page to connect before
 * swapping it in for the splash. Window and page talk through JSON web messages: the page asks for
 * minimize, drag, hide, folder picks and season changes, and the window posts focus, visibility
 * and close-confirmation events back. After startup, a one-second dispatcher timer sweeps the game
 * clients off the UI thread, sets the window aside while a game runs, restores it afterwards and
 * ends clients that lose their window. A close request hides the window to the tray unless
 * _forceClose is set; OnClosed then disposes the web view and tray icon, stops the timer and
 * cancels the host.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using GarleNo.Launcher.Core;
using GarleNo.Launcher.Core.Abstractions;
using GarleNo.Launcher.Host;
using GarleNo.Launcher.Infrastructure;
using GarleNo.Launcher.Shell.Updating;
using GameProcesses = GarleNo.Launcher.Infrastructure.GameProcesses;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using FormsApplication = System.Windows.Forms.Application;
using Color = System.Windows.Media.Color;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using ResizeMode = System.Windows.ResizeMode;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WindowStyle = System.Windows.WindowStyle;
using Brushes = System.Windows.Media.Brushes;
using Grid = System.Windows.Controls.Grid;

namespace GarleNo.Launcher.Shell;

/// <summary>
/// The native window: it owns the game process, hosts the web UI in WebView2
/// and runs the embedded local service.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Bounds environment creation and EnsureCoreWebView2Async together in InitWebViewAsync;
    /// running past it raises a TimeoutException that ends in OnLoaded's failure dialog.
    /// </summary>
    private static readonly TimeSpan WebViewInitializationTimeout = TimeSpan.FromMinutes(1);
    /// <summary>
    /// How long the window must stay hidden with a game running before TrimPageBehindGame lowers
    /// the page's memory target.
    /// </summary>
    private static readonly TimeSpan TrimPageAfter = TimeSpan.FromSeconds(5);
    /// <summary>
    /// With the sweep counter starting at 0, sweeps 0, 5, 10 and so on search for clients afresh;
    /// at one tick per second that is one full search about every five seconds.
    /// </summary>
    private const int FullGameSweepEvery = 5;

    /// <summary>
    /// The port the embedded host really bound, reported through the started source in
    /// StartHostAsync; the injected page script redirects sockets aimed at the configured port to
    /// this one.
    /// </summary>
    private int _wsPort;
    private int _gameSweeps;
    /// <summary>
    /// Identities of the clients found by the last sweep, reopened on the cheap sweeps in between;
    /// empty until the first sweep finds something.
    /// </summary>
    private IReadOnlyList<(int Id, DateTime StartedAt)> _knownGames = Array.Empty<(int, DateTime)>();

    /// <summary>
    /// Matches the window background, so the area under the control is the same dark colour before
    /// the page paints.
    /// </summary>
    private readonly WebView2 _web = new() { DefaultBackgroundColor = System.Drawing.Color.FromArgb(11, 11, 13) };
    private readonly SplashView _splash;
    private readonly CancellationTokenSource _hostCts = new();
    /// <summary>
    /// 32 random bytes as 64 hex characters, new for each window; handed to the host and injected
    /// into the page so its socket connections carry it.
    /// </summary>
    private readonly string _connectionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private readonly LauncherConfig _config;
    /// <summary>
    /// Only scheme, host and port of the frontend URL, with path and query dropped; navigations and
    /// message sources are compared against it.
    /// </summary>
    private readonly string _frontendOrigin;
    private Task? _hostTask;
    /// <summary>
    /// Created in StartHostAsync and completed by the host when the page connects; OnLoaded waits
    /// up to 45 seconds on it.
    /// </summary>
    private TaskCompletionSource<bool>? _frontendConnected;
    /// <summary>
    /// OnClosing lets a close through only when this is set. Exit, confirmed close, session end, an
    /// update and failed startup set it before calling Close.
    /// </summary>
    private bool _forceClose;
    private readonly System.Windows.Threading.DispatcherTimer _gameWatch = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Per process id, the consecutive sweeps a client past its 150-second grace spent with no game
    /// window anywhere; reaching 5 ends that client.
    /// </summary>
    private readonly Dictionary<int, int> _windowlessTicks = new();
    /// <summary>
    /// Result of the last completed sweep; it picks the bright icon variant and gates minimizing
    /// and memory trimming.
    /// </summary>
    private bool _gameWasRunning;
    private string? _season;
    private readonly System.Windows.Forms.NotifyIcon _tray = new() { Text = "GarleNo" };
    /// <summary>
    /// The timer keeps ticking while a sweep is awaited, so this flag makes a tick return at once
    /// until the running sweep finishes.
    /// </summary>
    private bool _watching;
    /// <summary>
    /// Set once any client showed a window; only then can a long windowless stretch count as a lost
    /// bridge.
    /// </summary>
    private bool _gameHadWindow;
    private int _ticksWithoutWindow;
    /// <summary>
    /// Its check mark mirrors the page's Music messages; a click only posts ToggleMute, and the
    /// page's reply sets the check.
    /// </summary>
    private readonly System.Windows.Forms.ToolStripMenuItem _musicItem = new() { CheckOnClick = false };

    public MainWindow()
    {
        // Three-part assembly version, for example 1.4.2, with a fixed fallback when the assembly
        // has none.
        var version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
        _config = EnvConfigLoader.Load(AppContext.BaseDirectory, version);
        _frontendOrigin = new Uri(_config.FrontendUrl).GetLeftPart(UriPartial.Authority);
        Title = "GarleNo Launcher";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResize;
        MinWidth = 1024;
        MinHeight = 640;
        // Fit nearly all of the available screen: the same look on every display.
        Width = Math.Clamp(SystemParameters.WorkArea.Width * 0.8, MinWidth, 1440);
        // On a 1920 by 1040 work area, width 1536 clamps to 1440 and height 832 stays; on 1280 by
        // 680, width stays 1024 and height 544 rises to the 640 minimum.
        Height = Math.Clamp(SystemParameters.WorkArea.Height * 0.8, MinHeight, 900);
        // No native caption, so the page draws its own title bar and moves the window through
        // StartNativeDrag; the 6-unit border keeps edges resizable despite WindowStyle.None.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
        });
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(11, 11, 13));

        // The page stays hidden behind the splash until OnLoaded sees the frontend connect.
        _web.Visibility = Visibility.Hidden;

        // The season remembered from the last run picks the splash look and the first window and
        // tray icons before the page has loaded.
        var startingSeason = RememberedSeason();
        _splash = new SplashView(startingSeason, ShellText.For(new LocalSettingsStore().Language).Loading)
        {
            Status = "Starting GarleNo...",
        };

        // Children added later draw on top, so the splash covers the web view in the same grid
        // cell.
        var root = new Grid();
        root.Children.Add(_web);
        root.Children.Add(_splash);
        Content = root;

        Loaded += OnLoaded;
        Closing += OnClosing;
        // Whatever comes to the front, the page's title bar follows.
        Activated += (_, _) => PostToPage(PageMessages.WindowFocus);
        // Losing focus while a game runs sets the window aside; MinimizeBehindGame decides.
        Deactivated += (_, _) => MinimizeBehindGame();
        Closed += OnClosed;
        // Minimizing, restoring, hiding and showing all go through ReportVisibility so the page
        // and its memory target follow.
        StateChanged += (_, _) => ReportVisibility();
        IsVisibleChanged += (_, _) => ReportVisibility();
        // Windows logoff or shutdown must not be cancelled by OnClosing's hide-to-tray path.
        Application.Current.SessionEnding += (_, _) => _forceClose = true;
        // The timer does nothing until OnLoaded starts it after a successful startup.
        _gameWatch.Tick += (_, _) => WatchGame();
        // A second launch asks us to come forward rather than start a new copy.
        SingleInstance.ListenForShowRequests(answer => Dispatcher.BeginInvoke(() => { BringToFront(); answer(); }));
        SetUpTrayIcon();
        ShowSeasonIcon(startingSeason);
    }

    /// <summary>The launcher lives in the system tray: closing it hides the window and leaves
    /// the game alone.</summary>
    private void SetUpTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // The bold item marks the same action a double-click on the tray icon takes.
        var open = new System.Windows.Forms.ToolStripMenuItem { Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold) };
        open.Click += (_, _) => BringToFront();
        _musicItem.Click += (_, _) => PostToPage(PageMessages.ToggleMute);
        var folder = new System.Windows.Forms.ToolStripMenuItem();
        folder.Click += (_, _) => OpenGameFolder();
        var website = new System.Windows.Forms.ToolStripMenuItem();
        website.Click += (_, _) => ShellActions.Open(_config.SiteUrl);
        var exit = new System.Windows.Forms.ToolStripMenuItem();
        exit.Click += (_, _) => ExitLauncher();
        menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]
            { open, _musicItem, folder, website, new System.Windows.Forms.ToolStripSeparator(), exit });
        // Labels are read from the settings on every opening, so a language change shows the next
        // time the menu opens.
        menu.Opening += (_, _) =>
        {
            var text = ShellText.For(new LocalSettingsStore().Language);
            (open.Text, _musicItem.Text, folder.Text, website.Text, exit.Text) =
                (text.Open, text.Music, text.GameFolder, text.Website, text.Exit);
            TrayMenuTheme.Apply(menu);
        };
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => BringToFront();
        _tray.Visible = true;
    }

    /// <summary>Set the launcher aside without stopping the game, telling the player once how
    /// they open it again.</summary>
    private void HideToTray()
    {
        Hide();
        // The hint file records that the balloon was shown; once it exists, later hides are
        // silent.
        if (File.Exists(LauncherPaths.TrayHint))
        {
            return;
        }
        var text = ShellText.For(new LocalSettingsStore().Language);
        _tray.ShowBalloonTip(6000, text.HintTitle, text.Hint, System.Windows.Forms.ToolTipIcon.None);
        // Only file access errors are swallowed; if the marker can't be written the balloon just
        // shows again on the next hide.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LauncherPaths.TrayHint)!);
            File.WriteAllText(LauncherPaths.TrayHint, "shown");
        }
        catch (Exception exception) when (exception.IsFileAccessError())
        {
        }
    }

    private void ExitLauncher()
    {
        // The check uses the current game folder from the settings and the configured client
        // executable.
        var gameRunning = GameProcesses.IsRunning(GameDirectory, _config.GameClientExe);
        // A game still running means the player gets asked whether to stop it - in the page,
        // where the question belongs among its own dialogs.
        if (gameRunning && _web.CoreWebView2 is not null)
        {
            BringToFront();
            PostToPage(PageMessages.ConfirmClose);
            return;
        }
        // Without a web view there is no page to ask, so a running game is ended straight away.
        if (gameRunning)
        {
            KillGameProcesses();
        }
        _forceClose = true;
        Close();
    }

    private void ReportVisibility()
    {
        // Hidden to the tray or minimized both count as not shown.
        var shown = IsVisible && WindowState != WindowState.Minimized;
        // A page that never finished opening stays hidden, whatever the window does.
        if (_splash.Visibility == Visibility.Collapsed)
        {
            _web.Visibility = shown ? Visibility.Visible : Visibility.Hidden;
        }
        // Dropped by PostJsonToPage while the web view has no core yet.
        PostToPage(shown ? PageMessages.WindowShown : PageMessages.WindowHidden);
        if (shown)
        {
            // A shown page gets its normal memory target back at once; lowering waits in
            // TrimPageBehindGame.
            SetPageMemory(CoreWebView2MemoryUsageTargetLevel.Normal);
        }
        else
        {
            TrimPageBehindGame();
        }
    }

    private async void TrimPageBehindGame()
    {
        // Only a launcher page that stays hidden behind the game releases its memory.
        await Task.Delay(TrimPageAfter);
        // Conditions are checked again after the delay, so a window shown within five seconds, or
        // no game running, leaves memory alone.
        if (_gameWasRunning && _web.Visibility != Visibility.Visible)
        {
            SetPageMemory(CoreWebView2MemoryUsageTargetLevel.Low);
        }
    }

    private void SetPageMemory(CoreWebView2MemoryUsageTargetLevel level)
    {
        try
        {
            var core = _web.CoreWebView2;
            // The target is set, and logged, only when it changes.
            if (core is not null && core.MemoryUsageTargetLevel != level)
            {
                core.MemoryUsageTargetLevel = level;
                Console.Error.WriteLine($"Launcher page memory target: {level}");
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or COMException or NotImplementedException)
        {
            // The web view is already gone; hiding or closing the launcher remains safe.
        }
    }

    /// <summary>While the game has the screen, set the launcher aside rather than leave it
    /// standing over it - but never while something the player asked for is open.</summary>
    private void MinimizeBehindGame()
    {
        // While any WPF window owned by this one is open, it stays up even with a game running.
        if (_gameWasRunning && IsVisible && OwnedWindows.Count == 0)
        {
            WindowState = WindowState.Minimized;
        }
    }

    /// <summary>A message to the page by its name alone.</summary>
    private void PostToPage(string type)
        => PostJsonToPage(JsonSerializer.Serialize(new { type }));

    /// <summary>
    /// Sends already-serialized JSON; messages before the core exists are dropped, not queued.
    /// </summary>
    private void PostJsonToPage(string json)
    {
        var core = _web.CoreWebView2;
        if (core is null)
        {
            return;
        }
        core.PostWebMessageAsJson(json);
    }

    private void OpenGameFolder()
    {
        if (Directory.Exists(GameDirectory))
        {
            // The folder path goes quoted, so spaces in it reach explorer as one argument; nothing
            // happens if the folder is missing.
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            ShellActions.Open(explorer, $"\"{GameDirectory}\"");
        }
    }

    /// <summary>The season the last run left behind, so the splash and tray can share it
    /// before the page has said anything at all.</summary>
    private static string? RememberedSeason()
    {
        try
        {
            var name = File.ReadAllText(LauncherPaths.Season).Trim();
            // A name is kept only when a matching embedded icon exists, so an unknown name falls
            // back to null and the default icon.
            return typeof(MainWindow).Assembly.GetManifestResourceInfo($"icon/{name}.ico") is null ? null : name;
        }
        catch (Exception exception) when (exception.IsFileAccessError())
        {
            // A missing or unreadable file means no remembered season.
            return null;
        }
    }

    private void OnSeasonMessage(string json)
    {
        // The JSON here already parsed in OnWebMessage.
        using var document = JsonDocument.Parse(json);
        // Clearing reports the event with no name - back to the default icon.
        var season = document.RootElement.TryGetProperty("season", out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LauncherPaths.Season)!);
            // Saved for RememberedSeason on the next launch; a cleared season is stored as
            // nothing.
            File.WriteAllText(LauncherPaths.Season, season ?? string.Empty);
        }
        catch (Exception exception) when (exception.IsFileAccessError())
        {
            // Missing the file costs only the next launch's splash.
        }
        // Icons change even when saving failed.
        ShowSeasonIcon(season);
    }

    /// <summary>One season drives the window and tray icons, so who changed it no longer matters.</summary>
    private void ShowSeasonIcon(string? season)
    {
        _season = season;
        ShowIcon();
    }

    /// <summary>The launcher and the taskbar icon in its bright variant while the game is up.</summary>
    private void ShowIcon()
    {
        // Example: season "winter" with a game running tries icon/winter-bright.ico, then
        // icon/winter.ico, then icon/default-bright.ico; with no game it tries icon/winter.ico,
        // then icon/default.ico.
        var suffix = _gameWasRunning ? "-bright" : string.Empty;
        var assembly = typeof(MainWindow).Assembly;
        using var source = (string.IsNullOrEmpty(_season) ? null : assembly.GetManifestResourceStream($"icon/{_season}{suffix}.ico"))
            ?? ((_gameWasRunning && !string.IsNullOrEmpty(_season)
                ? assembly.GetManifestResourceStream($"icon/{_season}.ico") : null)
            ?? assembly.GetManifestResourceStream($"icon/default{suffix}.ico"));
        // One in-memory copy feeds both the WPF frame, read fully at creation with OnLoad, and the
        // tray icon, rewinding between them.
        using var copy = new MemoryStream();
        // Depends on the default icon resource for the current suffix being embedded.
        source!.CopyTo(copy);
        copy.Position = 0;
        Icon = BitmapFrame.Create(copy, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        copy.Position = 0;
        var previous = _tray.Icon;
        _tray.Icon = new System.Drawing.Icon(copy, System.Windows.Forms.SystemInformation.SmallIconSize);
        // The old tray icon is disposed only after the new one replaced it.
        previous?.Dispose();
    }

    /// <summary>
    /// Read from the settings on every access, so a newly picked folder counts from the next sweep
    /// or action.
    /// </summary>
    private string GameDirectory => new LocalSettingsStore().GameDirectory(_config);

    /// <summary>Show and activate the window, including restoring from the tray.</summary>
    private void BringToFront()
    {
        // Show also brings the window back when it was hidden to the tray.
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    /// <summary>Game process is the single source of truth for the page's run state.</summary>
    private async void WatchGame()
    {
        if (_watching)
        {
            return;
        }
        _watching = true;
        try
        {
            var gameDirectory = GameDirectory;
            // WPF properties are read here on the UI thread; the background sweep gets only the
            // plain values.
            var launcherShown = IsVisible && WindowState != WindowState.Minimized;
            // SweepGames runs on the thread pool; since _watching allows one run at a time, its
            // fields are never touched by two sweeps at once.
            var running = await Task.Run(() => SweepGames(gameDirectory, launcherShown));
            // A game has just appeared.
            if (running && !_gameWasRunning)
            {
                // The launcher steps aside while the game has the screen.
                WindowState = WindowState.Minimized;
            }
            else if (!running && _gameWasRunning)
            {
                // A game that has ended leaves no windowless counts or window flag behind for the
                // next one, so a client started again soon gets its own grace period.
                _windowlessTicks.Clear();
                _ticksWithoutWindow = 0;
                _gameHadWindow = false;
                // A game has just ended: the launcher comes back and takes focus.
                WindowState = WindowState.Normal;
                Activate();
            }
            if (running != _gameWasRunning)
            {
                // Updated before ShowIcon, which reads it to choose the bright variant.
                _gameWasRunning = running;
                ShowIcon();
                if (running)
                {
                    // Starts the delayed memory trim once the game is up.
                    TrimPageBehindGame();
                }
            }
        }
        catch (Exception exception)
        {
            // A game client can disappear while its handles are being enumerated. The
            // next tick reads a fresh set; this timer callback must never become an
            // application-level unhandled exception.
            Console.Error.WriteLine($"Game watch skipped: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            _watching = false;
        }
    }

    /// <summary>One pass over the game: find the clients, update what the launcher's window does,
    /// and stop a client that left its window behind.</summary>
    private bool SweepGames(string gameDirectory, bool launcherShown)
    {
        // A full sweep every few seconds finds new clients; between them the clients
        // already known are simply read again, which is cheap.
        var sweep = _gameSweeps++ % FullGameSweepEvery == 0 || (launcherShown && _knownGames.Count == 0);
        // Counter 0 searches, 1 to 4 reopen known clients, 5 searches again; a shown launcher with
        // no known clients searches on every tick, so a game started meanwhile is found within
        // about a second.
        var games = sweep
            ? GameProcesses.Find(gameDirectory, _config.GameClientExe)
            : GameProcesses.Reopen(_knownGames);
        // Stored for the next cheap sweep to reopen.
        _knownGames = GameProcesses.Identities(games);

        var windowed = false;
        foreach (var client in games)
        {
            try
            {
                // A main window on any client counts for all of them; a client that exited in the
                // meantime is skipped.
                windowed |= client.MainWindowHandle != IntPtr.Zero;
            }
            catch (Exception exception) when (exception.IsProcessGone())
            {
            }
        }

        // The window comes and goes: hold the client a few sweeps before calling it over.
        _ticksWithoutWindow = windowed ? 0 : _ticksWithoutWindow + 1;
        // Once a game had a window, 15 windowless sweeps in a row, about 15 seconds at one tick
        // per second, count as lost and end every client.
        var bridgeLost = _gameHadWindow && _ticksWithoutWindow >= 15;
        if (windowed)
        {
            _gameHadWindow = true;
        }
        else if (bridgeLost)
        {
            // Clearing the flag makes the loss fire on one sweep only; after that the per-client
            // counts decide.
            _gameHadWindow = false;
        }
        foreach (var client in games)
        {
            // Each process handle is disposed when the sweep ends, whether or not the client was
            // ended.
            using (client)
            {
                try
                {
                    // Reset while any client has a window or this client is at most 150 seconds
                    // old; a client three minutes old with no window reaches 5 on its fifth
                    // windowless sweep.
                    var ticks = windowed || (DateTime.Now - client.StartTime).TotalSeconds <= 150
                        ? 0
                        : _windowlessTicks.GetValueOrDefault(client.Id) + 1;
                    _windowlessTicks[client.Id] = ticks;
                    if (bridgeLost || ticks >= 5)
                    {
                        Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} Ending GarleNo client {client.Id}: left without a game window");
                        // The whole process tree is ended, not only the client itself.
                        client.Kill(entireProcessTree: true);
                        _windowlessTicks.Remove(client.Id);
                    }
                }
                catch (Exception exception) when (exception.IsProcessGone())
                {
                }
            }
        }
        // A game counts as running with a window, or with clients and no lost bridge; the sweep
        // that ends them reports none.
        return windowed || (games.Count > 0 && !bridgeLost);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Output is redirected first, so every later startup message lands in the capped log.
        ConfigureLogging();
        try
        {
            CleanupLegacyExecutables();
            // A previous run that already replaced this build may have been cut off
            // before it could tidy away its staged files (see LauncherUpdateService).
            LauncherUpdateService.CleanupStaleArtifacts();
            // Before any port is bound or the UI depends on the backend. A newer build
            // replaces this process and restarts only after that replacement succeeds.
            if (await TryStartLauncherUpdateAsync())
            {
                return;
            }
            // On failure EnsureWebViewAsync already closed the window.
            if (!await EnsureWebViewAsync())
            {
                return;
            }

            _splash.Status = "Starting local service...";
            await StartHostAsync();

            _splash.Status = "Loading...";
            await InitWebViewAsync();

            // A host that never reports the page connected fails startup after 45 seconds; closing
            // the window cancels the wait instead.
            await (_frontendConnected?.Task ?? throw new InvalidOperationException("The frontend connection check was not initialized."))
                .WaitAsync(TimeSpan.FromSeconds(45), _hostCts.Token);

            // The splash finishes before the page is revealed.
            await _splash.FinishAsync();
            _web.Visibility = Visibility.Visible;
            _splash.Visibility = Visibility.Collapsed;

            // Startup is reported healthy only once the page has connected.
            LauncherUpdateHealth.SignalStartupHealthy();
            // Game sweeps begin only after everything above succeeded.
            _gameWatch.Start();
        }
        catch (OperationCanceledException) when (_hostCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Each startup step sets the splash status, so this line names the step that failed.
            Console.Error.WriteLine($"Launcher startup failed at \"{_splash.Status}\": {exception.GetType().Name}: {exception.Message}");
            StartupMessage.Record(exception);
            if (MessageBox.Show(this,
                    "GarleNo did not finish starting. This can happen while the PC is very busy.\n\nOpen it again?",
                    "GarleNo Launcher", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Starts this same executable again with --after and this process id, then the
                // current one closes.
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--after {Environment.ProcessId}")
                {
                    UseShellExecute = false,
                });
            }
            _forceClose = true;
            Close();
        }
    }

    /// <summary>WebView2 ships in Windows 11 and nearly every Windows 10, but a machine
    /// without it would have had no window at all - install it from Microsoft once,
    /// rather than hand them a dead end.</summary>
    private async Task<bool> EnsureWebViewAsync()
    {
        // Nothing to do when the runtime is already there.
        if (WebViewRuntime.IsInstalled())
        {
            return true;
        }
        _splash.Status = "Installing Microsoft WebView2...";
        // Reported before the install, which can take a while.
        LauncherUpdateHealth.SignalStartupHealthy();
        try
        {
            await WebViewRuntime.InstallAsync(_hostCts.Token);
            return true;
        }
        catch (Exception exception) when (!_hostCts.IsCancellationRequested)
        {
            Console.Error.WriteLine($"WebView2 install failed: {exception.GetType().Name}: {exception.Message}");
            StartupMessage.Record(exception);
            // A cancellation not caused by closing the window is shown as a timeout; other
            // failures show their own message.
            var detail = exception is OperationCanceledException
                ? "The installation took too long."
                : exception.Message;
            if (MessageBox.Show(this,
                    "GarleNo needs Microsoft WebView2 and could not install it.\n\n" + detail +
                    "\n\nOpen the Microsoft download page? Install it from there and open GarleNo again.",
                    "GarleNo Launcher", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Opens the runtime download page only when the player agrees; either way the
                // launcher then closes.
                ShellActions.Open("https://developer.microsoft.com/microsoft-edge/webview2/");
            }
            _forceClose = true;
            Close();
            return false;
        }
    }

    private async Task<bool> TryStartLauncherUpdateAsync()
    {
        try
        {
            _splash.Status = "Checking for updates...";
            // The progress object is created on the UI thread, so each percent is written to the
            // splash there.
            var staged = await LauncherUpdateService.CheckAndStageAsync(
                _config.UpdateManifestUrl,
                _config.LauncherVersion,
                _hostCts.Token,
                new Progress<int>(percent => _splash.Status = $"Downloading update... {percent} %"));
            // Null means nothing was staged, and startup carries on with this build.
            if (staged is null)
            {
                return false;
            }

            _splash.Status = "Installing update...";
            // The worker applies the staged build; returning true makes OnLoaded stop before any
            // port is bound.
            LauncherUpdateService.StartApplyWorker(staged);
            _forceClose = true;
            Close();
            return true;
        }
        catch (OperationCanceledException) when (_hostCts.IsCancellationRequested)
        {
            // Closing during the check also stops the rest of startup.
            return true;
        }
        catch (Exception exception)
        {
            // Any other update error is logged and this build keeps starting.
            UpdateLog.Write($"Update check skipped: {exception.Message}");
            return false;
        }
    }

    private async Task StartHostAsync()
    {
        // Continuations run asynchronously, so the host completing this source doesn't run the
        // awaiting UI code on its own thread.
        var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        _frontendConnected = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The host gets no arguments, the connection token, both completion sources and the
        // window's cancellation token.
        _hostTask = Task.Run(() => LauncherHostRunner.RunAsync([], _connectionToken, started, _frontendConnected, _hostCts.Token));
        // A faulted host is only logged; a startup still waiting on it fails on its own timeout.
        _hostTask.ContinueWith(task =>
            Console.Error.WriteLine($"Host stopped: {task.Exception?.GetBaseException().GetType().Name}: {task.Exception?.GetBaseException().Message}"),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        // Waits up to 15 seconds for the bound port.
        _wsPort = await started.Task.WaitAsync(TimeSpan.FromSeconds(15), _hostCts.Token);
    }

    private async Task InitWebViewAsync()
    {
        var userDataFolder = LauncherPaths.WebView2;
        Directory.CreateDirectory(userDataFolder);
        // Called before the environment is created on the same user data folder.
        await WebViewProfile.ReleaseAsync(userDataFolder, _hostCts.Token);
        // Bound the complete environment+control initialization.
        await InitializeCoreWebViewAsync(userDataFolder)
            .WaitAsync(WebViewInitializationTimeout, _hostCts.Token);

        var core = _web.CoreWebView2;
        // Serializing turns token and origin into quoted, escaped JavaScript string literals.
        var tokenLiteral = JsonSerializer.Serialize(_connectionToken);
        var expectedOriginLiteral = JsonSerializer.Serialize(_frontendOrigin);
        await core.AddScriptToExecuteOnDocumentCreatedAsync($@"(() => {{
  const allowedOrigin = {expectedOriginLiteral};
  if (window.location.origin !== allowedOrigin) return;
  const token = {tokenLiteral};
  Object.defineProperty(window, '__GARLENO_WS_TOKEN', {{ value: token, configurable: false }});
  const NativeWebSocket = window.WebSocket;
  window.WebSocket = new Proxy(NativeWebSocket, {{
    construct(Target, args) {{
      try {{
        const url = new URL(String(args[0]), window.location.href);
        if (url.protocol === 'ws:' && url.hostname === '127.0.0.1' && url.port === '{_config.WsPort}') {{
          url.port = '{_wsPort}';
          url.searchParams.set('token', token);
          args[0] = url.toString();
        }}
      }} catch {{ }}
      return Reflect.construct(Target, args);
    }}
  }});
}})();");
        // The bridge is enabled only for the configured origin.
        EmbeddedUi.Attach(core, _frontendOrigin);

        // Each navigation is checked against the frontend origin before it starts.
        core.NavigationStarting += OnNavigationStarting;
        core.WebMessageReceived += OnWebMessage;
        // The page has no business opening other windows.
        core.NewWindowRequested += OpenExternalLink;
        // No context menu, developer tools, browser shortcuts, zoom, status bar, password saving
        // or autofill inside the launcher page.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;

        // Settled once by the handler below, with success or with an error naming the web error
        // status.
        var navigationCompleted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNavigationCompleted(object? completed, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.IsSuccess)
            {
                navigationCompleted.TrySetResult(true);
            }
            else
            {
                navigationCompleted.TrySetException(new InvalidOperationException($"The launcher UI could not load ({args.WebErrorStatus})."));
            }
        }

        // Attached before Navigate so the completion can't be missed, and removed in finally so
        // later navigations don't reach it.
        core.NavigationCompleted += OnNavigationCompleted;
        try
        {
            core.Navigate(_config.FrontendUrl);
            // The page must finish loading within 30 seconds.
            await navigationCompleted.Task.WaitAsync(TimeSpan.FromSeconds(30), _hostCts.Token);
        }
        finally
        {
            core.NavigationCompleted -= OnNavigationCompleted;
        }
    }

    private async Task InitializeCoreWebViewAsync(string userDataFolder)
    {
        // The browser argument lets the page start audio without a click from the player.
        var environment = await CoreWebView2Environment.CreateAsync(
            null,
            userDataFolder,
            new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required"));
        await _web.EnsureCoreWebView2Async(environment);
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Any navigation outside the frontend origin is cancelled, link clicks in the page
        // included.
        if (!IsTrustedFrontendUri(e.Uri, _frontendOrigin))
        {
            e.Cancel = true;
        }
    }

    private static void OpenExternalLink(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Marking the request handled without supplying a window keeps the control from opening
        // one.
        e.Handled = true;
        // Only absolute https addresses are handed to the system; any other scheme is dropped.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            ShellActions.Open(uri.AbsoluteUri);
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages whose source is outside the frontend origin are ignored.
        if (!IsTrustedFrontendUri(e.Source, _frontendOrigin))
        {
            return;
        }
        string? type;
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            // A message without a string type yields null and falls through to default.
            type = document.RootElement.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
                ? typeElement.GetString() : null;
        }
        catch (JsonException)
        {
            return;
        }
        switch (type)
        {
            case PageMessages.WindowMinimize:
                WindowState = WindowState.Minimized;
                break;
            case PageMessages.WindowMaximize:
                // Toggles between maximized and normal.
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                break;
            case PageMessages.WindowClose:
                // The page's close button only hides the window to the tray.
                HideToTray();
                break;
            case PageMessages.Music:
                using (var document = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    // Anything but a JSON true for "on" unchecks the item.
                    _musicItem.Checked = document.RootElement.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;
                }
                break;
            case PageMessages.WindowCloseConfirmed:
                _forceClose = true;
                // The player confirmed in the page: the game is ended and the window really
                // closes.
                KillGameProcesses();
                Close();
                break;
            case PageMessages.WindowDrag:
                // The page's title bar starts a native window drag.
                StartNativeDrag();
                break;
            case PageMessages.PickFolder:
                PickGameFolder();
                break;
            case PageMessages.Season:
                OnSeasonMessage(e.WebMessageAsJson);
                break;
            case PageMessages.OpenGameFolder:
                OpenGameFolder();
                break;
            // The balloon shows whether the window is visible, minimized or in the tray.
            case PageMessages.GameReady:
                // The tray tells the player the game is ready, however they left the launcher.
                _tray.ShowBalloonTip(5000, "GarleNo",
                    ShellText.For(new LocalSettingsStore().Language).Ready,
                    System.Windows.Forms.ToolTipIcon.None);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Scheme, host and port must match, ignoring case; a different port, a relative address or
    /// null fails.
    /// </summary>
    private static bool IsTrustedFrontendUri(string? value, string expectedOrigin)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && string.Equals(uri.GetLeftPart(UriPartial.Authority), expectedOrigin, StringComparison.OrdinalIgnoreCase);

    private void PickGameFolder()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Select the NosTale game folder" };
        // A cancelled dialog posts nothing back to the page.
        if (dialog.ShowDialog(this) == true)
        {
            PostJsonToPage(JsonSerializer.Serialize(new { type = PageMessages.FolderPicked, path = dialog.FolderName }));
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_forceClose)
        {
            return;
        }
        // Closing without the flag is turned into hiding to the tray.
        e.Cancel = true;
        HideToTray();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _web.Dispose();
        _tray.Dispose();
        _gameWatch.Stop();
        // Cancelling ends the host and any startup wait still pending, which OnLoaded ends
        // quietly.
        _hostCts.Cancel();
        _hostCts.Dispose();
    }

    private void KillGameProcesses()
    {
        // Ends the running clients of the current game folder and executable.
        GameProcesses.Kill(GameDirectory, _config.GameClientExe);
    }

    private static void CleanupLegacyExecutables()
    {
        foreach (var path in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "GarleNo.Updater.exe"),
            Path.Combine(AppContext.BaseDirectory, "resources", "gfbridge.exe"),
        })
        {
            // Two files left from older builds are removed if present.
            ShellActions.TryDelete(path);
        }

        var resources = Path.Combine(AppContext.BaseDirectory, "resources");
        try
        {
            // The resources folder goes only when nothing is left in it; any error is ignored.
            if (Directory.Exists(resources) && !Directory.EnumerateFileSystemEntries(resources).Any())
            {
                Directory.Delete(resources);
            }
        }
        catch
        {
        }
    }

    private static void ConfigureLogging()
    {
        try
        {
            var log = LauncherPaths.Logs;
            Directory.CreateDirectory(log);
            var file = Path.Combine(log, "host.log");
            // The host log replaces on each launch, so a previous session's record
            // survives in `host.previous.log`.
            try
            {
                if (File.Exists(file))
                {
                    // The last session's log is kept as host.previous.log, replacing an older
                    // copy.
                    File.Move(file, Path.Combine(log, "host.previous.log"), overwrite: true);
                }
            }
            catch (Exception exception) when (exception.IsFileAccessError())
            {
            }
            // Standard output, standard error and Trace all share this one capped writer.
            var writer = new CappedTextWriter(file);
            Console.SetOut(writer);
            Console.SetError(writer);
            Trace.Listeners.Add(new TextWriterTraceListener(writer));
            Trace.AutoFlush = true;
        }
        catch
        {
        }
    }

    /// <summary>Log writer with a hard size budget per launcher run, so a runaway
    /// repeated message can never fill the disk.</summary>
    private sealed class CappedTextWriter(string path, long maxCharacters = 5_000_000) : TextWriter
    {
        /// <summary>
        /// Truncates the log at each launch and flushes on every write.
        /// </summary>
        private readonly StreamWriter _writer = new(path, append: false) { AutoFlush = true };
        /// <summary>
        /// Serializes writes, since output can come from the host task, the sweep and the UI
        /// thread.
        /// </summary>
        private readonly Lock _gate = new();
        private long _written;

        public override Encoding Encoding => _writer.Encoding;

        /// <summary>
        /// The char overloads route through Write(string), so every character counts against the
        /// cap.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(char[] buffer, int index, int count)
            => Write(new string(buffer, index, count));

        public override void Write(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            lock (_gate)
            {
                var remaining = maxCharacters - _written;
                if (remaining <= 0)
                {
                    return;
                }
                // With the 5,000,000 cap and 4,999,990 written, a 25-character message writes its
                // first 10 characters; later messages are dropped.
                var length = (int)Math.Min(remaining, value.Length);
                _writer.Write(value.AsSpan(0, length));
                _written += length;
            }
        }

        /// <summary>
        /// Text and newline go in one write, so they share the lock and the cap.
        /// </summary>
        public override void WriteLine(string? value) => Write((value ?? string.Empty) + NewLine);
    }

    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    private void StartNativeDrag()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Releases the mouse capture held by the web view, so Windows can take the drag.
        ReleaseCapture();
        // Reporting a left-button press on the caption lets Windows run its own move loop for the
        // borderless window.
        SendMessage(handle, WM_NCLBUTTONDOWN, HTCAPTION, IntPtr.Zero);
    }

    /// <summary>
    /// Win32 non-client left-button-down message, paired with the HTCAPTION hit-test code below.
    /// </summary>
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private static readonly IntPtr HTCAPTION = new(2);
}
