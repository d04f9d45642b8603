using Dallazo.Core.Abstractions;
using Dallazo.Core.DependencyInjection;
using Dallazo.Core.Windows.DependencyInjection;
using Dallazo.Core.Windows.Performance;
using Dallazo.Core.Windows.Processes;
using Dallazo.Core.Windows.SystemInfo;
using Dallazo.Core.Windows.Throttling;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Windows;

public sealed class WindowsRegistrationTests
{
    // The Windows services need kernel32, job objects and ETW, so only the registrations are read
    // here; nothing is resolved.
    [Fact]
    public void CoreAndWindowsRegisterTheWindowsLauncherSamplerAndSystemMonitor()
    {
        var services = new ServiceCollection().AddLogging().AddDallazoCore().AddDallazoWindows();

        Assert.Contains(services, d => d.ServiceType == typeof(WindowsProcessLauncher));
        Assert.Contains(services, d => d.ServiceType == typeof(WindowsResourceSampler));
        Assert.Contains(services, d => d.ServiceType == typeof(WindowsJobObjectThrottler));
        Assert.Single(services, d => d.ServiceType == typeof(IProcessLauncher));
        Assert.Single(services, d => d.ServiceType == typeof(IResourceSampler));
        Assert.Single(services, d => d.ServiceType == typeof(IThrottlingService));
        Assert.Equal(typeof(WindowsSystemMonitorSampler),
            Assert.Single(services, d => d.ServiceType == typeof(ISystemMonitorSampler)).ImplementationType);
        Assert.Equal(typeof(WindowsFrameRateSampler),
            Assert.Single(services, d => d.ServiceType == typeof(IFrameRateSampler)).ImplementationType);
    }
}
