/*
 * Builds the Core part of the dependency graph in one extension method. Apart from the options
 * setup, every registration is a singleton, so each resolved service is one instance shared by the
 * whole application. Storage, stats, sessions and monitoring, web servers, containers, sign-in and
 * updates, and the CLI host come first, then the Noop defaults. Several classes are registered
 * once under their concrete type and then exposed under an interface through a factory, so both
 * resolve to the same object. Later registrations for the same interface win single-service
 * resolves, which is why this must run before the platform and Pro registrations.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Auth;
using Dallazo.Core.Bridge;
using Dallazo.Core.Cli;
using Dallazo.Core.Containers;
using Dallazo.Core.Git;
using Dallazo.Core.Inspection;
using Dallazo.Core.Models;
using Dallazo.Core.Monitoring;
using Dallazo.Core.Projects;
using Dallazo.Core.Sessions;
using Dallazo.Core.Settings;
using Dallazo.Core.Stats;
using Dallazo.Core.Storage;
using Dallazo.Core.SystemInfo;
using Dallazo.Core.Updates;
using Dallazo.Core.WebServers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.DependencyInjection;

public static class CoreServiceCollectionExtensions
{
    /// <summary>
    /// Registers every Core service and the Core defaults that the platform registrations
    /// (AddDallazoLinux, AddDallazoMac, AddDallazoWindows) and AddDallazoPro replace; call it first.
    /// </summary>
    public static IServiceCollection AddDallazoCore(this IServiceCollection services)
    {
        // Fails fast on a null collection instead of at the first registration.
        ArgumentNullException.ThrowIfNull(services);

        // The sampling interval is the one the user set (AppSettings.MonitoringInterval), read at start.
        services.AddOptions<MonitoringOptions>().Configure<SettingsService>((options, settings) =>
        {
            // A zero or negative saved interval leaves SampleInterval at the MonitoringOptions
            // default.
            if (settings.Current.MonitoringInterval > TimeSpan.Zero) options.SampleInterval = settings.Current.MonitoringInterval;
        });
        services.AddSingleton<ISystemClock, SystemClock>();

        // Storage: one database file; XDG_DATA_HOME moves it on Linux.
        services.AddSingleton(_ => new SqliteDatabase(DallazoSharedPaths.DatabaseFile));
        services.AddSingleton<IProjectStore, SqliteProjectStore>();
        services.AddSingleton<ISessionStore, SqliteSessionStore>();
        services.AddSingleton<ISettingsStore, SqliteSettingsStore>();
        services.AddSingleton<IAnomalyStore, SqliteAnomalyStore>();
        services.AddSingleton<IPeakSnapshotStore, SqlitePeakSnapshotStore>();
        services.AddSingleton<ISessionIntervalStore, SqliteSessionIntervalStore>();
        services.AddSingleton<SettingsService>();

        // Stats.
        services.AddSingleton<IStatsService, StatsService>();
        // The factory passes exactly these four dependencies, bypassing the container's own
        // constructor selection.
        services.AddSingleton<IProjectBaselineService>(sp => new ProjectBaselineService(
            sp.GetRequiredService<ISessionStore>(),
            sp.GetRequiredService<IAnomalyStore>(),
            sp.GetRequiredService<ISessionIntervalStore>(),
            sp.GetRequiredService<ISystemClock>()));
        services.AddSingleton<IProjectTrendService, ProjectTrendService>();
        services.AddSingleton<IProjectLongTermTrendService, ProjectLongTermTrendService>();
        services.AddSingleton<IProjectBranchComparisonService>(sp => new ProjectBranchComparisonService(sp.GetRequiredService<ISessionStore>()));
        services.AddSingleton<ISessionComparisonService>(sp => new SessionComparisonService(
            sp.GetRequiredService<ISessionStore>(),
            sp.GetRequiredService<IAnomalyStore>(),
            sp.GetRequiredService<ISessionIntervalStore>()));

        // Sessions, monitoring and projects.
        services.AddSingleton<SessionManager>();
        // Forwards to the SessionManager singleton; registering the interface with the type
        // directly would build a second, separate instance.
        services.AddSingleton<ISessionLifecycleEvents>(sp => sp.GetRequiredService<SessionManager>());
        services.AddSingleton<MonitoringHub>();
        // Same forwarding: IMonitoringHub and MonitoringHub resolve to one object.
        services.AddSingleton<IMonitoringHub>(sp => sp.GetRequiredService<MonitoringHub>());
        services.AddSingleton<IAnomalyHub, AnomalyHub>();
        services.AddSingleton<ILaunchHttpProbe, LaunchHttpProbe>();
        services.AddSingleton<SessionGpuRegistry>();
        services.AddSingleton<SessionGpuInclusionTracker>();
        services.AddSingleton<ProjectManager>();
        services.AddSingleton<IResourceControlService, ResourceControlService>();
        services.AddSingleton<IProjectSettingsService, ProjectSettingsService>();
        services.AddSingleton<IProjectInspector, ProjectInspector>();
        services.AddSingleton<IGitService, GitCliService>();
        services.AddSingleton<IRuntimeVersionProbe, RuntimeVersionProbe>();

        // Web servers.
        services.AddSingleton<IPortAllocator, DefaultPortAllocator>();
        // Resolving IEnumerable<IServerTemplate> yields all three templates in this order; a
        // single IServerTemplate resolve yields the last one.
        services.AddSingleton<IServerTemplate, PhpBuiltInServerTemplate>();
        services.AddSingleton<IServerTemplate, ApacheStandaloneTemplate>();
        services.AddSingleton<IServerTemplate, NginxFpmTemplate>();
        services.AddSingleton<IServerTemplateRegistry, ServerTemplateRegistry>();

        // Containers.
        services.AddSingleton<IDockerSocketProvider, DefaultDockerSocketProvider>();
        // As a singleton, DockerEngineClient shares one HttpClient and connection pool, and the
        // container disposes it when the provider is disposed.
        services.AddSingleton<IDockerClient, DockerEngineClient>();
        services.AddSingleton<ContainerProcessLauncher>();
        services.AddSingleton<ContainerResourceSampler>();
        services.AddSingleton<ComposeAttachService>();

        // Sign-in, licence and updates.
        services.AddSingleton<IAuthApiClient, HttpAuthApiClient>();
        services.AddSingleton<AuthService>();
        // Forwarded like SessionManager, so IAuthService and AuthService share one instance.
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<AuthService>());
        services.AddSingleton<IHeartbeatService, HeartbeatService>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IFeatureGate, FeatureGate>();
        services.AddSingleton<IUpdateChecker>(sp => new HttpUpdateChecker(
            new HttpClient(),
            sp.GetRequiredService<ILogger<HttpUpdateChecker>>(),
            sp.GetRequiredService<SettingsService>().Current.UpdateManifestUrl,
            typeof(CoreServiceCollectionExtensions).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
        services.AddSingleton<IUpdateDownloader>(sp => new HttpUpdateDownloader(new HttpClient(), sp.GetRequiredService<ILogger<HttpUpdateDownloader>>()));

        // The CLI's host. CliBridge also needs the desktop's IMainWindowActivator and
        // IGlobalOverlayControl.
        services.AddSingleton<ICliBridge, CliBridge>();
        services.AddSingleton<IpcServer>();

        // Core defaults that the platform and Pro registrations replace.
        services.AddSingleton<IPathInstaller, NoopPathInstaller>();
        services.AddSingleton<IToolchainProbe, NoopToolchainProbe>();
        services.AddSingleton<IInstallerLauncher, NoopInstallerLauncher>();
        services.AddSingleton<ITerminalProcessRegistrar, NoopTerminalProcessRegistrar>();
        services.AddSingleton<IAnomalyDetectorFactory, NoopAnomalyDetectorFactory>();
        services.AddSingleton<ILaunchSegmenterFactory, NoopLaunchSegmenterFactory>();
        services.AddSingleton<IRegressionAnalyzer, NoopRegressionAnalyzer>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
