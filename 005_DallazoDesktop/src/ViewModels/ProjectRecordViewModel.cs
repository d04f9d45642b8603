using System.Globalization;
using Dallazo.Core.Stats;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One row of the Stats page's personal records: a project's best peak CPU and lowest average
/// memory over its runs of at least <see cref="OutcomeStats.MinimumQualifyingDuration"/>.
/// </summary>
public sealed class ProjectRecordViewModel
{
    public ProjectRecordViewModel(string projectName, OutcomeStats stats)
    {
        ProjectName = projectName;
        BestPeakCpu = stats.BestPeakCpuPercent is { } cpu ? cpu.ToString("0.0", CultureInfo.CurrentCulture) + " %" : "—";
        BestAvgMemory = stats.BestAvgMemoryBytes is { } bytes ? FormatBytes(bytes) : "—";
        QualifyingSessions = stats.QualifyingSessionCount;
    }

    public string ProjectName { get; }
    public string BestPeakCpu { get; }
    public string BestAvgMemory { get; }
    public int QualifyingSessions { get; }

    private static string FormatBytes(long bytes)
        => bytes >= 1L << 30
            ? (bytes / (double)(1L << 30)).ToString("0.0", CultureInfo.CurrentCulture) + " GB"
            : (bytes / (double)(1L << 20)).ToString("0", CultureInfo.CurrentCulture) + " MB";
}
