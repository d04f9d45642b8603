/*
 * Takes two samples 100 ms apart and expects no CPU figure from the first, a CPU percentage
 * between 0 and 100 from the second, and a used-RAM figure between 1 byte and the reported total.
 */
using Dallazo.Core.Linux.SystemInfo;

namespace Dallazo.Tests.Linux;

public sealed class LinuxSystemMonitorSamplerTests
{
    [Fact]
    public void TheCpuLoadNeedsTwoReadingsAndRamIsWithinTotal()
    {
        var sampler = new LinuxSystemMonitorSampler();

        var first = sampler.Sample();
        // Leaves time between readings so the second sample has an earlier one to compare against.
        Thread.Sleep(100);
        var second = sampler.Sample();

        Assert.Null(first.CpuPercent);
        Assert.InRange(second.CpuPercent!.Value, 0, 100);
        Assert.InRange(second.RamUsedBytes!.Value, 1, second.RamTotalBytes!.Value);
    }
}
