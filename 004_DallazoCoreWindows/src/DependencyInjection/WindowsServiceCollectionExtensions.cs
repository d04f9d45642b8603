using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Containers;
using Dallazo.Core.Windows.Performance;
using Dallazo.Core.Windows.Processes;
using Dallazo.Core.Windows.Sensors;
using Dallazo.Core.Windows.SystemInfo;
using Dallazo.Core.Windows.Throttling;

namespace Dallazo.Core.Windows.DependencyInjection;

[SupportedOSPlatform("windows")]
public static class WindowsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the Windows implementations this assembly holds. Call after <c>AddDallazoCore</c>;
    /// the services Windows has no class for keep Core's defaults. Lives here because several of
    /// the Windows classes are internal.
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
        return services;
    }
}
