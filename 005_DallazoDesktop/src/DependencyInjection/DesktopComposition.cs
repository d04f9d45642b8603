using Dallazo.Core.Cli;
using Dallazo.Core.DependencyInjection;
using Dallazo.Core.Linux.DependencyInjection;
using Dallazo.Core.Mac.DependencyInjection;
using Dallazo.Core.Windows.DependencyInjection;
using Dallazo.Desktop.Localization;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Pro.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.DependencyInjection;

/// <summary>
/// The desktop's composition root: Core's registrations, then the platform's, then Pro's, then
/// logging, then the desktop's own services and view models.
/// </summary>
public static class DesktopComposition
{
    public static ServiceProvider BuildServices() => new ServiceCollection().AddDallazoApp().BuildServiceProvider();

    /// <summary>
    /// Every registration of the program, in the order above; <paramref name="platform"/>, when
    /// given, stands in for the running system's registrations (tests build another system's).
    /// </summary>
    public static IServiceCollection AddDallazoApp(this IServiceCollection services, Action<IServiceCollection>? platform = null)
    {
        services.AddDallazoCore();
        if (platform is not null)
            platform(services);
        else if (OperatingSystem.IsLinux())
            services.AddDallazoLinux();
        else if (OperatingSystem.IsWindows())
            services.AddDallazoWindows();
        else if (OperatingSystem.IsMacOS())
            services.AddDallazoMac();
        services.AddDallazoPro();
        services.AddLogging(logging => logging.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Information));
        services.AddDallazoDesktop();
        return services;
    }

    /// <summary>The desktop's services and view models.</summary>
    public static IServiceCollection AddDallazoDesktop(this IServiceCollection services)
    {
        services.AddSingleton<IServiceProviderAccessor>(sp => new ServiceProviderAccessor(sp));
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<UiThreadDispatcher>();
        services.AddSingleton<LocalizationManager>();
        services.AddSingleton<TrayService>();
        services.AddSingleton<IMainWindowActivator, MainWindowActivator>();
        // One overlay, toggled from the Utilities page and by the CLI's overlay verb.
        services.AddSingleton<GamingOverlayController>();
        services.AddSingleton<IGlobalOverlayControl>(sp => sp.GetRequiredService<GamingOverlayController>());
        // Projects page: dialogs, launching and creating projects; the editor and the
        // settings dialog's view model are made per use.
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IProjectLauncher, ProjectLauncher>();
        services.AddSingleton<ProjectCreationFlow>();
        services.AddTransient<ProjectEditorViewModel>();
        services.AddTransient<ProjectSettingsViewModel>();
        services.AddSingleton<ProjectsPageViewModel>();

        // Page view models subscribe to long-lived events, so they are singletons.
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<UpdateBannerViewModel>();
        services.AddSingleton<DashboardPageViewModel>();
        services.AddSingleton<SettingsPageViewModel>();
        services.AddSingleton<StatsPageViewModel>();
        services.AddSingleton<LicensePageViewModel>();
        // Project overview, Utilities, Toolchains, System information.
        services.AddSingleton<ProjectOverviewViewModel>();
        services.AddSingleton<UtilitiesPageViewModel>();
        services.AddSingleton<ToolchainPageViewModel>();
        services.AddSingleton<SystemInformationPageViewModel>();
        // Monitor page: the page keeps the attached session, so it and its parts live as long as the app.
        services.AddTransient<ProcessListViewModel>();
        services.AddTransient<TerminalPanelViewModel>();
        services.AddSingleton<MonitorPageViewModel>();
        services.AddSingleton<FloatingWindowController>();
        // Project history, Session detail and comparison.
        services.AddSingleton<ProjectHistoryPageViewModel>();
        services.AddSingleton<SessionDetailPageViewModel>();
        services.AddSingleton<SessionComparisonPageViewModel>();
        return services;
    }
}
