using System;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Dallazo.Desktop.Services;

/// <summary>
/// Tracks whether the app's main window is currently on screen by observing its
/// <see cref="Visual.IsVisibleProperty"/>, so code on any thread can ask whether the user can see the app.
/// </summary>
public static class WindowActivity
{
    /// <summary>
    /// Volatile because the UI-thread subscription writes it and any thread reads it without a
    /// lock.
    /// </summary>
    private static volatile bool _mainWindowVisible = true;

    public static bool MainWindowVisible => _mainWindowVisible;

    /// <summary>
    /// Hooked once, after the main window exists. Safe to call from the UI thread; the
    /// subscription lives for the process lifetime.
    /// </summary>
    public static void Initialize()
    {
        // With no desktop lifetime or no main window yet, nothing happens and the flag stays true.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime
            {
                MainWindow: { } window
            })
        {
            return;
        }

        // The window shown on creation is the safe default, so the first read before Initialize
        // (or a missed observation) leans toward "you can see the app".
        _subscription?.Dispose();
        _subscription = window.GetObservable(Visual.IsVisibleProperty)
            .Subscribe(visible => _mainWindowVisible = visible);
    }

    private static IDisposable? _subscription;
}
