namespace Dallazo.Core.Performance;

/// <summary>
/// Converts between CPU units: per-vCPU percent, where one busy logical core is 100%, and the
/// session percent of the whole machine (0–100).
/// </summary>
public static class SessionCpuPercent
{
    /// <summary>Example: 200% on an 8-core machine is 25% of the machine.</summary>
    public static double FromPerVcpu(double perVcpuPercent) =>
        perVcpuPercent / Math.Max(1, Environment.ProcessorCount);
}
