using Avalonia;

namespace Dallazo.Desktop;

public static class Program
{
    /// <summary>
    /// Starts the desktop. <c>--tray</c> (how the CLI starts it) starts hidden with only the tray
    /// icon; the app lives on while its window is hidden, until the tray's Quit.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        App.StartHidden = args.Contains("--tray");
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
