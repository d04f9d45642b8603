using Dallazo.Core.Abstractions;
using Dallazo.Core.Cli;
using Dallazo.Core.Containers;
using Dallazo.Core.Sessions;
using Dallazo.Core.Storage;
using Dallazo.Core.Windows.DependencyInjection;
using Dallazo.Core.Windows.SystemInfo;
using Dallazo.Desktop.DependencyInjection;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Tests.Desktop;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Windows;

[Collection(DesktopCollection.Name)]
public sealed class WindowsRegistrationTests
{
    /// <summary>What App takes from the container at start.</summary>
    private static readonly Type[] AtStart =
    [
        typeof(IpcServer), typeof(SessionGpuInclusionTracker), typeof(ComposeAttachService), typeof(IAuthService),
        typeof(IHeartbeatService), typeof(TrayService), typeof(INavigationService), typeof(GamingOverlayController),
        typeof(MainWindowViewModel),
    ];

    // The desktop's container as DesktopComposition builds it on Windows, validated whole on build
    // (dialogs included). The Windows classes reach Windows only when used, so what the app takes
    // at start and every page's view model are made here; nothing is called.
    [Fact]
    public Task TheDesktopBuildsWhatItStartsWithAndEveryPageOnWindows() => HeadlessUi.RunAsync(async () =>
    {
        var dir = Directory.CreateTempSubdirectory("dallazo-windows-").FullName;
        var services = new ServiceCollection().AddDallazoApp(s => s.AddDallazoWindows());
        services.AddSingleton(new SqliteDatabase(Path.Combine(dir, "dallazo.db")));
        await using (var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true }))
        {
            foreach (var type in services.Select(d => d.ServiceType).Where(t => t.Namespace == typeof(DashboardPageViewModel).Namespace).Concat(AtStart))
                Assert.NotNull(provider.GetRequiredService(type));
            Assert.IsType<WindowsSystemMonitorSampler>(provider.GetRequiredService<ISystemMonitorSampler>());
        }
        Directory.Delete(dir, recursive: true);
    });
}
