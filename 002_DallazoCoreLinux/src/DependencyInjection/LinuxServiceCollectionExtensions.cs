/*
 * Wires the Linux implementations of the core service interfaces into a
 * Microsoft.Extensions.DependencyInjection container, all as singletons. Some registrations are
 * plain additions, while Replace swaps out an existing registration of the same interface. Factory
 * lambdas let one concrete instance back an interface, or let a dispatcher wrap the host-side and
 * container-side implementations. These factories run on first resolution, not here, so every type
 * they request must be registered by then.
 */
using System;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Containers;
using Dallazo.Core.Inspection;
using Dallazo.Core.Linux.Auth;
using Dallazo.Core.Linux.Cli;
using Dallazo.Core.Linux.Elevation;
using Dallazo.Core.Linux.Inspection;
using Dallazo.Core.Linux.Containers;
using Dallazo.Core.Linux.Gpu;
using Dallazo.Core.Linux.Launching;
using Dallazo.Core.Linux.Networking;
using Dallazo.Core.Linux.Performance;
using Dallazo.Core.Linux.Processes;
using Dallazo.Core.Linux.Shells;
using Dallazo.Core.Linux.SystemInfo;
using Dallazo.Core.Linux.Terminal;
using Dallazo.Core.Linux.Throttling;
using Dallazo.Core.Linux.Updates;
using Dallazo.Core.Linux.WebServers;
using Dallazo.Core.Cli;
using Dallazo.Core.Cli.PathInstall;
using Dallazo.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.DependencyInjection;

[SupportedOSPlatform("linux")]
public static class LinuxServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Linux implementation of every runtime-service
    /// interface in <c>Dallazo.Core</c>.
    /// </summary>
    public static IServiceCollection AddDallazoLinux(this IServiceCollection services)
    {
        // Fails fast on a null collection instead of a NullReferenceException on the first Add
        // call.
        ArgumentNullException.ThrowIfNull(services);

        // The concrete registration is what the alias factory below asks for; without it
        // GetRequiredService throws on the first IThrottlingService resolution.
        services.AddSingleton<LinuxCgroupsThrottler>();
        // Consumers that only know about IThrottlingService resolve the
        // cgroup implementation through this alias; one instance backs both
        // registrations.
        services.AddSingleton<IThrottlingService>(sp => sp.GetRequiredService<LinuxCgroupsThrottler>());
        // The host launcher and sampler are registered by concrete type so the dispatchers below
        // can take them as their first argument.
        services.AddSingleton<LinuxProcessLauncher>();
        services.AddSingleton<LinuxResourceSampler>();
        // The dispatcher gets the host launcher first and the container launcher second;
        // ContainerProcessLauncher comes from the provider, so a missing registration throws when
        // IProcessLauncher is first resolved.
        services.AddSingleton<IProcessLauncher>(sp => new DispatchingProcessLauncher(
            sp.GetRequiredService<LinuxProcessLauncher>(),
            sp.GetRequiredService<ContainerProcessLauncher>()));
        // Registered by concrete type as well as through the IResourceSampler alias, so a request
        // for either returns the one dispatcher instance.
        services.AddSingleton<DispatchingResourceSampler>(sp => new DispatchingResourceSampler(
            sp.GetRequiredService<LinuxResourceSampler>(),
            sp.GetRequiredService<ContainerResourceSampler>()));
        // Always resolve samples through the dispatching sampler.
        services.AddSingleton<IResourceSampler>(sp =>
            sp.GetRequiredService<DispatchingResourceSampler>());
        // Supersedes the Core default.
        services.Replace(ServiceDescriptor.Singleton<IDockerSocketProvider, LinuxDockerSocketProvider>());
        // AddSingleton keeps any earlier registration of the same interface; a single-service
        // resolve returns the last one added, while an IEnumerable resolve yields all of them.
        services.AddSingleton<ITerminalSessionFactory, PtyTerminalSessionFactory>();
        services.AddSingleton<IPlatformBackend, LinuxPlatformBackend>();
        services.AddSingleton<IShellResolver, LinuxShellResolver>();
        services.AddSingleton<INetworkInspector, LinuxNetworkInspector>();
        services.AddSingleton<IProcessNetworkMeter, LinuxProcessNetworkMeter>();
        services.AddSingleton<IProcessGpuMeter, LinuxProcessGpuMeter>();
        // nftables-backed blocker.
        services.AddSingleton<INetworkBlockService, LinuxNftablesNetworkBlockService>();
        services.AddSingleton<IElevationService, LinuxElevationService>();
        services.AddSingleton<IExternalLauncher, LinuxExternalLauncher>();
        // Replace removes the first existing descriptor for the interface, if there is one, then
        // adds this one.
        services.Replace(ServiceDescriptor.Singleton<ISystemInfoProvider, LinuxSystemInfoProvider>());
        services.Replace(ServiceDescriptor.Singleton<IToolchainProbe, LinuxToolchainProbe>());
        // The global overlay's whole-machine readings, from /proc.
        services.AddSingleton<ISystemMonitorSampler, LinuxSystemMonitorSampler>();
        services.Replace(ServiceDescriptor.Singleton<IRuntimeLocationSource, LinuxRuntimeLocationSource>());
        services.Replace(ServiceDescriptor.Singleton<IWebServerPlatform, LinuxWebServerPlatform>());
        // Built through a factory because the constructor also takes the platform flavor, which
        // the container cannot supply; only the logger comes from the provider.
        services.Replace(ServiceDescriptor.Singleton<IPathInstaller>(sp => new UnixPathInstaller(
            sp.GetRequiredService<ILogger<UnixPathInstaller>>(),
            UnixPlatformFlavor.Linux)));
        services.Replace(ServiceDescriptor.Singleton<IInstallerLauncher, LinuxInstallerLauncher>());
        services.Replace(ServiceDescriptor.Singleton<ITokenStore, LinuxFileTokenStore>());
        services.Replace(ServiceDescriptor.Singleton<IDeviceFingerprintProvider, LinuxDeviceFingerprintProvider>());
        services.Replace(ServiceDescriptor.Singleton<ITerminalProcessRegistrar, LinuxTerminalProcessRegistrar>());
        // Returns the same collection so calls can be chained.
        return services;
    }
}
