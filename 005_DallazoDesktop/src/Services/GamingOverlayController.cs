using Avalonia;
using Avalonia.Threading;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Cli;
using Dallazo.Core.Settings;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.Views;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Owns the gaming-mode floating window: the single on/off source for both the global shortcut
/// and <c>dallazo overlay</c>. The window is created lazily on first show (the same instance is then
/// reused, so its tint survives toggles) and samples whole-machine metrics while visible.
/// </summary>
public sealed class GamingOverlayController : IDisposable, IGlobalOverlayControl
{
    private readonly ISystemMonitorSampler _sampler;
    private readonly SettingsService _settings;
    private readonly DispatcherTimer _timer;

    private GamingOverlayWindow? _window;
    private bool _sampling;
    private bool _disposed;

    // Lives as long as the controller; the window is built once and reused, so its bindings keep
    // pointing at this same instance.
    private readonly GamingOverlayViewModel _vm = new();
    public GamingOverlayController(ISystemMonitorSampler sampler, SettingsService settings)
    {
        _sampler = sampler;
        _settings = settings;

        _vm.SetStyle(settings.Current.GamingOverlayStyle);
        _vm.FontScale = settings.Current.OverlayFontScalePercent / 100.0;
        _vm.ShowFps = settings.Current.GamingOverlayShowFps;

        // The Settings "Overlay appearance" controls edit AppSettings; mirror the panel-shape,
        // font-size and FPS pickers onto the VM right away and push the tint to the live window so
        // they preview immediately, like the other metrics widgets.
        _settings.Changed += (_, s) => Dispatcher.UIThread.Post(() =>
        {
            _vm.SetStyle(s.GamingOverlayStyle);
            _vm.FontScale = s.OverlayFontScalePercent / 100.0;
            _vm.ShowFps = s.GamingOverlayShowFps;
            if (_window is not null)
            {
                _window.TintPercent = s.GamingOverlayOpacity;
                _window.ReapplyTint();
            }
        });

        // Two samples per second while the overlay is shown. A tick is skipped when the previous
        // sample has not come back yet.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => Poll();
    }

    public bool IsActive { get; private set; }

    public event EventHandler? StateChanged;

    /// <summary>Show the overlay if it is hidden, hide it if it is shown. Runs on the UI thread.</summary>
    public void Toggle()
    {
        if (IsActive) Hide();
        else Show();
    }

    /// <summary>
    /// Explicit interface members post to the UI thread, so callers on any thread (the shortcut
    /// hook or the CLI) get the same behaviour as Toggle.
    /// </summary>
    void IGlobalOverlayControl.Show() => Dispatcher.UIThread.Post(Show);
    void IGlobalOverlayControl.Hide() => Dispatcher.UIThread.Post(Hide);
    void IGlobalOverlayControl.Toggle() => Dispatcher.UIThread.Post(Toggle);
    bool IGlobalOverlayControl.IsActive => IsActive;

    private GamingOverlayWindow CreateWindow()
    {
        var window = new GamingOverlayWindow
        {
            DataContext = _vm,
            TintPercent = _settings.Current.GamingOverlayOpacity
        };

        // The panel's "x" button — same as toggling the shortcut.
        window.CloseRequested += (_, _) => Hide();

        return window;
    }

    public void Show()
    {
        // Repeated shows do nothing, and once the controller is disposed the overlay never
        // reopens.
        if (_disposed || IsActive) return;

        _window ??= CreateWindow();
        _window.Show();

        // Set on every show, so an overlay dragged elsewhere comes back to 16,16 device pixels
        // from the top-left corner.
        _window.Position = new PixelPoint(16, 16);

        // Stats are cleared and one sample runs at once, so a reopened overlay shows fresh values
        // without waiting 500 ms.
        _vm.ResetStats();
        Poll();
        _timer.Start();
        IsActive = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Hide()
    {
        // Hiding keeps the window instance for the next Show. Only Dispose closes it.
        if (!IsActive) return;

        _timer.Stop();
        _window?.Hide();

        IsActive = false;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Poll()
    {
        // At most one sample is in flight. A slow Sample() drops ticks instead of queueing them.
        // The flag is only read and written on the UI thread.
        if (_sampling || _disposed) return;
        _sampling = true;

        Task.Run(() =>
        {
            // Sampling runs on the thread pool. A throwing sampler yields an empty snapshot
            // instead of a faulted task.
            GlobalMetricsSampleSafe(out var snapshot);

            Dispatcher.UIThread.Post(() =>
            {
                // Dispose can run while a sample is in flight, so the result is dropped then. The
                // flag is still cleared.
                if (!_disposed) _vm.UpdateFrom(snapshot);
                _sampling = false;
            });
        });
    }

    private void GlobalMetricsSampleSafe(out Dallazo.Core.Models.GlobalMetricsSnapshot snapshot)
    {
        try { snapshot = _sampler.Sample(); }
        catch { snapshot = new Dallazo.Core.Models.GlobalMetricsSnapshot(); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();

        try { _window?.Close(); } catch { /* already closed */ }
        _window = null;
    }
}
