using Avalonia;
using Dallazo.Core.Cli;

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
        // A desktop that already answers on the CLI pipe is brought forward instead of starting a
        // second copy; the CLI's --tray start only happens when none answers, so it just returns.
        if (IpcClient.IsServerAliveAsync().GetAwaiter().GetResult())
        {
            if (!App.StartHidden) ActivateRunningAsync().GetAwaiter().GetResult();
            return 0;
        }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
    }

    private static async Task ActivateRunningAsync()
    {
        await foreach (var _ in IpcClient.StreamAsync(new CliActivateRequest())) { }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
