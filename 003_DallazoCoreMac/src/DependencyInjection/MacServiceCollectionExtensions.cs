/*
 * Wires the macOS implementations into the dependency-injection container, almost all as
 * singletons. Some services are added twice: once as the concrete type, and once as an interface
 * through a factory that resolves that concrete type, so both names hand out one instance. Replace
 * is used for interfaces that a shared registration may already supply, so the Mac type takes
 * their place; AddSingleton is used for the rest. The launcher and sampler factories resolve
 * ContainerProcessLauncher and ContainerResourceSampler but never add them, so those must be
 * registered by an earlier call.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Cli.PathInstall;
using Dallazo.Core.Containers;
using Dallazo.Core.Mac.Cli;
using Dallazo.Core.Mac.Containers;
using Dallazo.Core.Mac.Elevation;
using Dallazo.Core.Mac.Networking;
using Dallazo.Core.Mac.Processes;
using Dallazo.Core.Mac.Shells;
using Dallazo.Core.Mac.Terminal;
using Dallazo.Core.Mac.Throttling;
using Dallazo.Core.Mac.Updates;
using Dallazo.Core.Updates;
using Dallazo.Core.Mac.SystemInfo;
using Dallazo.Core.Mac.Inspection;
using Dallazo.Core.Mac.Launching;
using Dallazo.Core.Mac.WebServers;
using Dallazo.Core.Mac.Performance;
using Dallazo.Core.Mac.Gpu;
using Dallazo.Core.Mac.Auth;

namespace Dallazo.Core.Mac.DependencyInjection;

/// <summary>
/// macOS-specific DI registrations.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacServiceCollectionExtensions
{
    /// <summary>
    /// Register macOS-specific services. Call after <c>AddCoreServices</c>;
    /// <c>Replace()</c> falls back to plain registration when the core
    /// registration wasn't present.
    /// </summary>
    public static IServiceCollection AddDallazoMac(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // ---- Throttling ----
        // The concrete throttler singleton doubles as the IThrottlingService,
        // so both resolve to the same instance.
        services.AddSingleton<MacResourceLimitsThrottler>();
        // The factory form matters here. A plain AddSingleton<IThrottlingService,
        // MacResourceLimitsThrottler>() would build a second throttler.
        // MacTerminalProcessRegistrar's cast would still succeed, but it would register sessions
        // into an instance other than the one resolved by its concrete type.
        services.AddSingleton<IThrottlingService>(sp => sp.GetRequiredService<MacResourceLimitsThrottler>());

        // ---- Process launching + sampling ----
        // MacProcessLauncher is exposed through the dispatcher, which pairs
        // it with the container launcher.
        services.AddSingleton<MacProcessLauncher>();
        services.AddSingleton<MacResourceSampler>();
        // The factory runs only on the first request for IProcessLauncher. At that point
        // GetRequiredService throws InvalidOperationException if either launcher has no
        // registration.
        services.AddSingleton<IProcessLauncher>(sp => new DispatchingProcessLauncher(
            sp.GetRequiredService<MacProcessLauncher>(),
            sp.GetRequiredService<ContainerProcessLauncher>()));

        // Resource sampler pairs the Mac sampler with the container sampler.
        services.AddSingleton<DispatchingResourceSampler>(sp => new DispatchingResourceSampler(
            sp.GetRequiredService<MacResourceSampler>(),
            sp.GetRequiredService<ContainerResourceSampler>()));
        // This uses the same shared-instance pattern as the throttler, so
        // DispatchingResourceSampler and IResourceSampler resolve to one object.
        services.AddSingleton<IResourceSampler>(sp => sp.GetRequiredService<DispatchingResourceSampler>());

        // ---- Container adapter (Docker Engine API over unix socket) ----
        services.Replace(ServiceDescriptor.Singleton<IDockerSocketProvider, MacDockerSocketProvider>());

        // ---- Terminal -------------------------------------------------
        services.AddSingleton<ITerminalSessionFactory, PtyTerminalSessionFactory>();

        // ---- Platform backend -----------------------------------------
        services.AddSingleton<IPlatformBackend, MacPlatformBackend>();

        // ---- Probes ---------------------------------------------------
        services.AddSingleton<IShellResolver, MacShellResolver>();
        // These use AddSingleton, so any earlier registration of the same interface is kept
        // alongside. Resolving a single service returns the last one added, while resolving an
        // IEnumerable returns both.
        services.AddSingleton<INetworkInspector, MacNetworkInspector>();
        services.AddSingleton<IProcessNetworkMeter, MacProcessNetworkMeter>();
        services.AddSingleton<IProcessGpuMeter, MacProcessGpuMeter>();
        services.AddSingleton<INetworkBlockService, MacPfNetworkBlockService>();
        services.AddSingleton<IElevationService, MacElevationService>();

        // ---- External launcher -----------------------------------------
        services.AddSingleton<IExternalLauncher, MacExternalLauncher>();

        // ---- System info ----------------------------------------------
        services.Replace(ServiceDescriptor.Singleton<ISystemInfoProvider, MacSystemInfoProvider>());

        // ---- Tool probing ---------------------------------------------
        services.Replace(ServiceDescriptor.Singleton<IToolchainProbe, MacToolchainProbe>());
        // Replace removes only the first existing descriptor for the interface and then appends
        // this one. With no earlier registration, it simply adds it.
        services.Replace(ServiceDescriptor.Singleton<IRuntimeLocationSource, MacRuntimeLocationSource>());

        // ---- Web server hosting ----------------------------------------
        services.Replace(ServiceDescriptor.Singleton<IWebServerPlatform, MacWebServerPlatform>());

        // ---- PATH installer --------------------------------------------
        services.Replace(ServiceDescriptor.Singleton<IPathInstaller>(sp =>
            new UnixPathInstaller(
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UnixPathInstaller>>(),
                UnixPlatformFlavor.MacOS)));

        services.Replace(ServiceDescriptor.Singleton<IInstallerLauncher, MacInstallerLauncher>());

        // ---- Auth -------------------------------------------------------
        services.Replace(ServiceDescriptor.Singleton<ITokenStore, MacFileTokenStore>());
        // A singleton matters here because the provider caches its hash per instance, so one
        // instance means one computation per process.
        services.Replace(ServiceDescriptor.Singleton<IDeviceFingerprintProvider, MacDeviceFingerprintProvider>());

        // ---- Terminal process registration ------------------------------
        services.Replace(ServiceDescriptor.Singleton<ITerminalProcessRegistrar, MacTerminalProcessRegistrar>());

        // ---- Global overlay ---------------------------------------------
        services.AddSingleton<ISystemMonitorSampler, MacSystemMonitorSampler>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
