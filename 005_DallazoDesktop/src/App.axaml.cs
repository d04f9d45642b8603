using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using CompiledAvaloniaXaml;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Cli;
using Dallazo.Core.Containers;
using Dallazo.Core.Models;
using Dallazo.Core.Sessions;
using Dallazo.Core.Settings;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Desktop.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop;

/// <summary>
/// The application: Fluent and DataGrid themes (App.axaml), the shared styles of
/// <see cref="AppStyles"/>, the light and dark theme dictionaries, the strings of the chosen
/// language, the service container, the CLI host and the main window with its tray icon.
/// </summary>
public sealed partial class App : Application
{
    /// <summary>Set by <see cref="Program.Main"/>: start hidden, with only the tray icon.</summary>
    public static bool StartHidden { get; set; }

    /// <summary>The container built at start; null before <see cref="Initialize"/>.</summary>
    public ServiceProvider? Services { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);

        Services = DesktopComposition.BuildServices();

        // The shared styles come after Fluent and DataGrid (App.axaml), so they win over them.
        var styles = new Styles();
        AppStyles.Populate(Services, styles);
        AppStyles.PopulateProjectHistory(Services, styles);
        Styles.Add(styles);

        var settings = Services.GetRequiredService<SettingsService>();
        ApplyTheme(settings.Current);
        settings.Changed += (_, s) => Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyTheme(s));
        Services.GetRequiredService<LocalizationManager>().ApplyCurrent();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop && Services is { } services)
        {
            // The window only hides on close (TrayService); the app ends through the tray's Quit.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The CLI host starts before the first window, so `dallazo` reaches a starting app.
            services.GetRequiredService<IpcServer>().Start();
            // These follow SessionManager's events, so they subscribe before any session starts.
            services.GetRequiredService<SessionGpuInclusionTracker>();
            services.GetRequiredService<ComposeAttachService>();
            _ = RestoreSignInAsync(services);

            Window CreateMainWindow() => new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };

            var tray = services.GetRequiredService<TrayService>();
            Window? window = null;
            if (!StartHidden)
            {
                window = CreateMainWindow();
                desktop.MainWindow = window;
            }
            tray.Initialize(window, () =>
            {
                var created = CreateMainWindow();
                desktop.MainWindow = created;
                WindowActivity.Initialize();
                return created;
            }, desktop);

            services.GetRequiredService<INavigationService>().NavigateTo<DashboardPageViewModel>();
            if (window is not null)
            {
                window.Show();
                WindowActivity.Initialize();
            }
            // The update check runs after the first window shows, off the UI thread.
            _ = services.GetRequiredService<UpdateBannerViewModel>().CheckAtStartAsync();

            desktop.ShutdownRequested += (_, _) => services.GetRequiredService<ILogger<App>>().LogInformation("Dallazo is shutting down");
            desktop.Exit += (_, _) =>
            {
                tray.Dispose();
                services.GetRequiredService<GamingOverlayController>().Dispose();
                services.GetRequiredService<IpcServer>().DisposeAsync().AsTask().GetAwaiter().GetResult();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Restores a stored sign-in, then starts the heartbeat that keeps the licence current.
    /// </summary>
    private static async Task RestoreSignInAsync(IServiceProvider services)
    {
        try
        {
            await services.GetRequiredService<IAuthService>().RestoreFromStoreAsync();
            await services.GetRequiredService<IHeartbeatService>().StartAsync();
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<App>>().LogWarning(ex, "Restoring the sign-in failed");
        }
    }

    /// <summary>Theme variant from <see cref="AppSettings.Theme"/>, accent brushes from <see cref="AppSettings.AccentTint"/>.</summary>
    private void ApplyTheme(AppSettings settings)
    {
        RequestedThemeVariant = settings.Theme switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };

        var (accent, hover) = settings.AccentTint switch
        {
            AccentTint.Sky => (Color.Parse("#0EA5E9"), Color.Parse("#0284C7")),
            AccentTint.Emerald => (Color.Parse("#10B981"), Color.Parse("#059669")),
            AccentTint.Orange => (Color.Parse("#F97316"), Color.Parse("#EA580C")),
            AccentTint.Rose => (Color.Parse("#F43F5E"), Color.Parse("#E11D48")),
            AccentTint.Violet => (Color.Parse("#8B5CF6"), Color.Parse("#7C3AED")),
            _ => (Color.Parse("#3B82F6"), Color.Parse("#2563EB")),
        };
        // Keys on the application's own dictionary are found before its theme dictionaries.
        Resources["Accent"] = new SolidColorBrush(accent);
        Resources["AccentBrush"] = new SolidColorBrush(accent);
        Resources["BrandBlueBrush"] = new SolidColorBrush(accent);
        Resources["AccentHover"] = new SolidColorBrush(hover);
        Resources["AccentSoft"] = new SolidColorBrush(accent, 0.15);
        Resources["AccentSoftBrush"] = new SolidColorBrush(accent, 0.15);
        Resources["AccentSubtleBrush"] = new SolidColorBrush(accent, 0.08);
    }
}
