using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dallazo.Desktop.Services;

namespace Dallazo.Desktop.Views;

/// <summary>
/// The borderless, topmost global overlay (GamingOverlayController shows, hides and places it).
/// Its see-through tint is <see cref="TintPercent"/>: on Windows the OS draws it as an acrylic
/// accent behind the window (<see cref="WindowAcrylic"/>); elsewhere it is the panel's own
/// background, in the same dark colour.
/// </summary>
public partial class GamingOverlayWindow : Window
{
    public GamingOverlayWindow()
    {
        InitializeComponent();
        Opened += (_, _) => ReapplyTint();
    }

    /// <summary>Tint strength, 0..100 (AppSettings.GamingOverlayOpacity).</summary>
    public int TintPercent { get; set; }

    /// <summary>Raised by the panel's "x" button.</summary>
    public event EventHandler? CloseRequested;

    public void ReapplyTint()
    {
        if (OperatingSystem.IsWindows())
        {
            WindowAcrylic.Apply(TryGetPlatformHandle()?.Handle ?? nint.Zero, TintPercent);
            return;
        }

        var alpha = (byte)(Math.Clamp(TintPercent, 0, 100) * 255 / 100);
        Panel.Background = new SolidColorBrush(Color.FromArgb(alpha, 0x0B, 0x1A, 0x20));
    }

    private void OnPanelPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
