/*
 * Builds the comparison card for one anomaly metric, giving no card unless there is enough history
 * and that metric has data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    private static readonly TimeSpan SessionExitedReloadDebounce = TimeSpan.FromMilliseconds(500);

    private static ComparisonMetricCardViewModel? BuildMetricCard(
        AnomalyMetric metric,
        IReadOnlyList<MetricComparison> metrics,
        bool enough)
    {
        if (!enough) return null;
        // If the list holds the same metric twice, only the first entry is used.
        var c = metrics.FirstOrDefault(x => x.Metric == metric);
        if (c is null || !c.HasData) return null;
        return new ComparisonMetricCardViewModel(c);
    }
}
