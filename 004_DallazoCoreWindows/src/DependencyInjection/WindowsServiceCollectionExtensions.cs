using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Containers;
using Dallazo.Core.Linux.Auth;
using Dallazo.Core.Windows.Auth;
using Dallazo.Core.Windows.Elevation;
using Dallazo.Core.Windows.Gpu;
using Dallazo.Core.Windows.Inspection;
using Dallazo.Core.Windows.Launching;
using Dallazo.Core.Windows.Networking;
using Dallazo.Core.Windows.Performance;
using Dallazo.Core.Windows.Processes;
using Dallazo.Core.Windows.Sensors;
using Dallazo.Core.Windows.Shells;
using Dallazo.Core.Windows.SystemInfo;
using Dallazo.Core.Windows.Terminal;
using Dallazo.Core.Windows.Throttling;

namespace Dallazo.Core.Windows.DependencyInjection;

[SupportedOSPlatform("windows")]
public static class WindowsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Windows implementations this assembly holds. Call after <c>AddDallazoCore</c>,
    /// whose defaults stay for the toolchain probe, the PATH and update installers, the terminal
    /// registrar and the Docker sockets. Lives here because several of the Windows classes are
    /// internal.
    /// </summary>
    public static IServiceCollection AddDallazoWindows(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // One Job-object throttler backs both registrations: the launcher registers each job with
        // it and the sampler reads pids and I/O counters from it.
        services.AddSingleton<WindowsJobObjectThrottler>();
        services.AddSingleton<IThrottlingService>(sp => sp.GetRequiredService<WindowsJobObjectThrottler>());
        services.AddSingleton<WindowsProcessLauncher>();
        services.AddSingleton<WindowsResourceSampler>();
        // ContainerProcessLauncher and ContainerResourceSampler come from the Core registrations.
        services.AddSingleton<IProcessLauncher>(sp => new DispatchingProcessLauncher(
            sp.GetRequiredService<WindowsProcessLauncher>(),
            sp.GetRequiredService<ContainerProcessLauncher>()));
        services.AddSingleton<DispatchingResourceSampler>(sp => new DispatchingResourceSampler(
            sp.GetRequiredService<WindowsResourceSampler>(),
            sp.GetRequiredService<ContainerResourceSampler>()));
        services.AddSingleton<IResourceSampler>(sp => sp.GetRequiredService<DispatchingResourceSampler>());

        // Gaming overlay: system-wide CPU/RAM, LibreHardwareMonitor sensors and ETW frame rate.
        services.AddSingleton<WindowsHardwareSensors>();
        services.AddSingleton<IFrameRateSampler, WindowsFrameRateSampler>();
        services.AddSingleton<ISystemMonitorSampler, WindowsSystemMonitorSampler>();

        // The sampler's network and GPU sources, the shells and pseudo console for `dallazo shell`,
        // and what the pages ask for.
        services.AddSingleton<INetworkInspector, WindowsNetworkInspector>();
        services.AddSingleton<IProcessNetworkMeter, WindowsProcessNetworkMeter>();
        services.AddSingleton<IProcessGpuMeter, WindowsProcessGpuMeter>();
        services.AddSingleton<IShellResolver, WindowsShellResolver>();
        services.AddSingleton<ITerminalSessionFactory, ConPtyTerminalSessionFactory>();
        services.AddSingleton<IPlatformBackend, WindowsPlatformBackend>();
        services.AddSingleton<ISystemInfoProvider, WindowsSystemInfoProvider>();
        services.AddSingleton<IExternalLauncher, WindowsExternalLauncher>();
        services.AddSingleton<IElevationService, WindowsElevationService>();
        services.AddSingleton<IRuntimeLocationSource, WindowsRuntimeLocationSource>();
        // Sign-in. The Linux file store works unchanged: auth.json in the user's profile (under
        // .config\dallazo), whose Unix modes Windows skips.
        services.AddSingleton<ITokenStore, LinuxFileTokenStore>();
        services.AddSingleton<IDeviceFingerprintProvider, WindowsDeviceFingerprintProvider>();
        return services;
    }
}
