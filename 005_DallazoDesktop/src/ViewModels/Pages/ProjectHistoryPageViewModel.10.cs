using System;
using System.Collections.Generic;
using System.Linq;
using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels.Pages;

public sealed partial class ProjectHistoryPageViewModel : ViewModelBase
{
    private static readonly TimeSpan SessionExitedReloadDebounce = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Adds a labelled summary part. When the value is empty or the em-dash placeholder
    /// the part is dropped entirely.
    /// </summary>
    private static void AppendSummaryPart(string label, string formatted, ref FirstRunSummaryParts builder)
    {
        if (string.IsNullOrEmpty(formatted) && formatted != "—") return;
        if (formatted == "—") return;
        builder.parts.Add($"{label} {formatted}");
    }

    private static ComparisonMetricCardViewModel? BuildMetricCard(
        AnomalyMetric metric,
        ref BaselineMetricContext builder)
    {
        // Without enough baseline data no card is built; a null result means the card is left out.
        if (!builder.enough) return null;
        // If several comparisons share a metric, only the first one is used.
        var c = builder.metrics.FirstOrDefault(x => x.Metric == metric);
        // A metric with no comparison, or one without data, also yields no card.
        if (c is null || !c.HasData) return null;
        return new ComparisonMetricCardViewModel(c);
    }

    /// <summary>
    /// Callers must set parts before use; a default instance has a null list.
    /// </summary>
    private struct FirstRunSummaryParts
    {
        public List<string> parts;
    }

    private struct BaselineMetricContext
    {
        public bool enough;
        public IReadOnlyList<MetricComparison> metrics;
    }
}
