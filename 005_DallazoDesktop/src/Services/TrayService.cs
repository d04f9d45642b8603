using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Dallazo.Core.Sessions;
using Dallazo.Core.Settings;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Owns the tray icon and the main window lifecycle. Closing the main window hides it to the tray
/// (the user's processes keep running) instead of exiting the application, and so does minimizing
/// it when the "Minimize to tray" setting is on; a dedicated <c>Quit</c>
/// tray menu item routes through <see cref="QuitAsync"/>, which stops every tracked session
/// before letting Avalonia actually exit.
/// </summary>
/// <remarks>
/// <para>
/// Thread-safety: all public methods must be called on the Avalonia UI thread.
/// Disposal: call <see cref="Dispose"/> from app shutdown.
/// </para>
/// <para>
/// Stopping sessions is bounded by a timeout so that a hung child cannot hold up the quit.
/// </para>
/// </remarks>
public sealed class TrayService : IDisposable
{
    /// <summary>
    /// One budget covers all sessions together. Stops run in parallel on one token, so a quit waits
    /// about 8 s at most, whatever the session count.
    /// </summary>
    private static readonly TimeSpan StopAllTimeout = TimeSpan.FromSeconds(8);

    private const string TrayIconAssetUri = "avares://DallazoMonitor/Assets/dallazo.png";

    /// <summary>
    /// Dedicated tray glyph used for the macOS menu bar.
    /// </summary>
    private const string TrayIconAssetUriMac = "avares://DallazoMonitor/Assets/dallazo-tray-mac.png";

    private readonly SessionManager _sessions;
    private readonly SettingsService _settings;
    private readonly ILogger<TrayService> _logger;

    private TrayIcon? _trayIcon;
    private Window? _mainWindow;
    private Func<Window>? _windowFactory;
    private IClassicDesktopStyleApplicationLifetime? _lifetime;
    /// <summary>
    /// Set once a quit starts. From then on the closing handler lets the main window actually
    /// close.
    /// </summary>
    private bool _isQuitting;
    private bool _isInitialized;

    /// <summary>
    /// Inject the session manager so we can stop every active session on Quit, and a logger so
    /// menu-item exceptions surface in the log instead of vanishing into the Avalonia dispatcher's
    /// last-chance handler.
    /// </summary>
    public TrayService(SessionManager sessions, SettingsService settings, ILogger<TrayService> logger)
    {
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _settings = settings;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Hook into the main window and lifetime, then finish tray wiring. The window passed in is the
    /// one the app constructed at startup; if none was passed, <paramref name="windowFactory"/>
    /// builds one on demand.
    /// </summary>
    /// <param name="initialWindow">Main window, or <c>null</c> if startup failed.</param>
    /// <param name="windowFactory">Factory for the main window; must not be null.</param>
    /// <param name="lifetime">Avalonia desktop lifetime.</param>
    /// <exception cref="System.ArgumentNullException"><paramref name="windowFactory"/> or <paramref name="lifetime"/> is null.</exception>
    /// <exception cref="System.InvalidOperationException">Already initialized.</exception>
    public void Initialize(Window? initialWindow, Func<Window> windowFactory, IClassicDesktopStyleApplicationLifetime lifetime)
    {
        ArgumentNullException.ThrowIfNull(windowFactory);
        ArgumentNullException.ThrowIfNull(lifetime);
        // A second call would attach the closing handler again and build a second tray icon.
        if (_isInitialized)
            throw new InvalidOperationException("TrayService is already initialized.");

        _windowFactory = windowFactory;
        _lifetime = lifetime;

        // With no initial window, EnsureMainWindow builds one when the window is first opened.
        if (initialWindow is not null)
        {
            _mainWindow = initialWindow;
            initialWindow.Closing += OnMainWindowClosing;
            initialWindow.PropertyChanged += OnMainWindowPropertyChanged;
        }

        BuildTrayIcon();
        _isInitialized = true;
    }

    /// <summary>
    /// Returns the live main window, building one from the stored factory if none exists yet.
    /// Marshals onto the UI thread when called from elsewhere.
    /// </summary>
    public Window? EnsureMainWindow()
    {
        if (_mainWindow is not null)
            return _mainWindow;

        if (_windowFactory is null)
            return null;

        // Invoke blocks the calling thread until the UI thread has built the window. The fast
        // paths above avoid the dispatch.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            return Avalonia.Threading.Dispatcher.UIThread.Invoke(EnsureMainWindow);

        var window = _windowFactory();
        _mainWindow = window;
        // Every main window gets this hook, so closing it hides to the tray instead of exiting.
        window.Closing += OnMainWindowClosing;
        window.PropertyChanged += OnMainWindowPropertyChanged;
        return window;
    }

    private void BuildTrayIcon()
    {
        var openItem = new NativeMenuItem("Open Dallazo");
        openItem.Click += (_, _) => RestoreMainWindow();

        var stopAllItem = new NativeMenuItem("Stop all projects");
        // This async void handler has no caller to receive its exceptions, so they are caught and
        // logged here.
        stopAllItem.Click += async (_, _) =>
        {
            try
            {
                await StopAllProjectsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stop-all from tray menu failed");
            }
        };

        var quitItem = new NativeMenuItem("Quit Dallazo");
        quitItem.Click += async (_, _) =>
        {
            try
            {
                await QuitAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Quit from tray menu failed");
            }
        };

        var menu = new NativeMenu
        {
            Items =
            {
                openItem,
                new NativeMenuItemSeparator(),
                stopAllItem,
                new NativeMenuItemSeparator(),
                quitItem
            }
        };

        _trayIcon = new TrayIcon
        {
            Icon = LoadTrayIcon(),
            ToolTipText = "Dallazo",
            Menu = menu,
            IsVisible = true
        };

        _trayIcon.Clicked += (_, _) => RestoreMainWindow();

        // Registers the icon with the application. This needs Application.Current to exist
        // already.
        TrayIcon.SetIcons(
            Avalonia.Application.Current!,
            new TrayIcons { _trayIcon });
    }

    /// <summary>
    /// Tray icon for this platform. On macOS the dedicated glyph is tried first; everywhere else,
    /// or if it is missing, the default icon is used.
    /// </summary>
    private WindowIcon? LoadTrayIcon()
    {
        if (OperatingSystem.IsMacOS())
        {
            // The macOS glyph is optional, so its absence is logged at debug level and the default
            // icon is tried next.
            var macIcon = TryLoadIcon(TrayIconAssetUriMac, warnOnMissing: false);
            if (macIcon is not null)
                return macIcon;
        }

        return TryLoadIcon(TrayIconAssetUri, warnOnMissing: true);
    }

    private WindowIcon? TryLoadIcon(string uri, bool warnOnMissing)
    {
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(uri));
            return new WindowIcon(stream);
        }
        catch (Exception ex)
        {
            if (warnOnMissing)
                _logger.LogWarning(ex, "Loading tray icon from {Uri} failed; tray will use platform default", uri);
            else
                _logger.LogDebug(ex, "Optional tray icon at {Uri} not present; trying next candidate", uri);
            // Null lets the caller fall back to the next candidate or to no icon.
            return null;
        }
    }

    private void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_isQuitting)
            return;

        // Cancelling keeps the window object alive for reuse. Hiding leaves the user's processes
        // running.
        e.Cancel = true;
        _mainWindow?.Hide();
    }

    private void OnMainWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty && _mainWindow?.WindowState == WindowState.Minimized && _settings.Current.MinimizeToTray)
        {
            // Hidden from the normal state: a window hidden while minimized stays listed as
            // minimized by the window manager (X11).
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Hide();
        }
    }

    /// <summary>
    /// Surface the main window and bring it to the foreground. Marshals onto the UI thread and
    /// builds the window if none exists yet.
    /// </summary>
    public void ShowMainWindow() => RestoreMainWindow();

    /// <summary>
    /// Posts a window-show operation onto the UI thread, restoring it from the tray if needed.
    /// </summary>
    private void RestoreMainWindow()
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var window = EnsureMainWindow();
            if (window is null)
                return;

            // Show alone does not un-minimize, so the state is restored first.
            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Show();
            window.Activate();
        });
    }

    /// <summary>
    /// Stops every currently-active session, cancelling the stops once
    /// <see cref="StopAllTimeout"/> has elapsed.
    /// </summary>
    public async Task StopAllProjectsAsync()
    {
        // Snapshot first, because stopping sessions can change ActiveSessions while the loop runs.
        var active = _sessions.ActiveSessions.ToArray();
        // With nothing to stop, it returns before creating a timer-backed token source.
        if (active.Length == 0)
            return;

        using var cts = new System.Threading.CancellationTokenSource(StopAllTimeout);
        var tasks = new Task[active.Length];
        for (var i = 0; i < active.Length; i++)
        {
            tasks[i] = StopOneSafelyAsync(active[i].Id, cts.Token);
        }

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task StopOneSafelyAsync(Guid sessionId, System.Threading.CancellationToken ct)
    {
        try
        {
            // Each failure or timeout is caught here, so WhenAll never throws and the quit always
            // goes on to Shutdown.
            await _sessions.StopAsync(sessionId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Stop timed out for session {SessionId}", sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stopping session {SessionId} failed", sessionId);
        }
    }

    private async Task QuitAsync()
    {
        // A second Quit click while sessions are stopping does nothing.
        if (_isQuitting)
            return;
        _isQuitting = true;

        // Sessions are stopped before Shutdown so child processes do not outlive the app. Because
        // _isQuitting is set, the closing handler lets the window close.
        await StopAllProjectsAsync().ConfigureAwait(false);

        // Shutdown() must run on the UI thread.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            _trayIcon?.Dispose();
            _trayIcon = null;
            _lifetime?.Shutdown(0);
        });
    }

    public void Dispose()
    {
        // Once detached, a close after disposal is no longer turned into a hide.
        if (_mainWindow is not null)
            _mainWindow.Closing -= OnMainWindowClosing;

        _trayIcon?.Dispose();
        _trayIcon = null;
    }
}
