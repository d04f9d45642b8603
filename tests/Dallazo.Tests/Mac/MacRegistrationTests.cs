/*
 * Builds a service collection with the core and Mac registrations and a SQLite database file in a
 * temporary directory, then resolves each type the desktop takes. It checks that the CLI bridge is
 * registered without resolving it, that the platform backend is the Mac one, and that the Mac
 * throttler and IThrottlingService resolve to one instance. It also checks that the process
 * launcher and terminal registrar are each registered once. Dispose deletes the directory holding
 * the database.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Cli;
using Dallazo.Core.Containers;
using Dallazo.Core.DependencyInjection;
using Dallazo.Core.Mac;
using Dallazo.Core.Mac.DependencyInjection;
using Dallazo.Core.Mac.Performance;
using Dallazo.Core.Mac.Processes;
using Dallazo.Core.Mac.Throttling;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Core.Settings;
using Dallazo.Core.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Mac;

public sealed class MacRegistrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dallazo-mac-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// What the desktop's view models and services take, minus the CLI bridge (it also needs the
    /// desktop's own services).
    /// </summary>
    private static readonly Type[] DesktopServices =
    [
        typeof(SessionManager), typeof(ProjectManager), typeof(SettingsService), typeof(IFeatureGate),
        typeof(IMonitoringHub), typeof(IAnomalyHub), typeof(IAnomalyStore), typeof(ISessionStore),
        typeof(IProjectInspector), typeof(IProjectSettingsService), typeof(IRuntimeVersionProbe), typeof(IGitService),
        typeof(IProjectBaselineService), typeof(IProjectTrendService), typeof(IProjectLongTermTrendService),
        typeof(IProjectBranchComparisonService), typeof(ISessionComparisonService), typeof(IDockerClient),
        typeof(IPlatformBackend), typeof(IShellResolver), typeof(IExternalLauncher), typeof(IElevationService),
        typeof(ISystemMonitorSampler),
    ];

    // Every Mac service is built lazily or reads macOS only when used, so the whole graph can be
    // resolved here; nothing is called.
    [Fact]
    public async Task CoreAndMacResolveEveryServiceTheDesktopTakes()
    {
        // AddLogging supplies the ILogger<T> instances the registered services take.
        var services = new ServiceCollection().AddLogging().AddDallazoCore().AddDallazoMac();
        services.AddSingleton(new SqliteDatabase(Path.Combine(_dir, "dallazo.db")));
        // await using disposes the provider, and the singletons it built, at the end of the test.
        await using var provider = services.BuildServiceProvider();

        foreach (var type in DesktopServices)
        {
            Assert.NotNull(provider.GetRequiredService(type));
        }
        // The CLI bridge is only looked for among the descriptors, so nothing tries to build it.
        Assert.Contains(services, d => d.ServiceType == typeof(ICliBridge));
        Assert.IsType<MacPlatformBackend>(provider.GetRequiredService<IPlatformBackend>());
        // Assert.Same passes only if both resolutions return one object, so the throttler must not
        // be registered as two separate singletons.
        Assert.Same(provider.GetRequiredService<MacResourceLimitsThrottler>(), provider.GetRequiredService<IThrottlingService>());
        Assert.NotNull(provider.GetRequiredService<MacProcessLauncher>());
        Assert.NotNull(provider.GetRequiredService<MacResourceSampler>());
        // Assert.Single fails if IProcessLauncher is registered more than once.
        Assert.Single(services, d => d.ServiceType == typeof(IProcessLauncher));
        Assert.Single(services, d => d.ServiceType == typeof(ITerminalProcessRegistrar));
    }
}
