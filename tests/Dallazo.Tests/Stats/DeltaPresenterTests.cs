/*
 * Checks how DeltaPresenter turns a metric's baseline and current values into a trend, a display
 * mode and a percent or absolute delta, using options whose floors come from the default
 * regression weights.
 */
using Dallazo.Core.Models;
using Dallazo.Core.Stats;

namespace Dallazo.Tests.Stats;

public sealed class DeltaPresenterTests
{
    private static readonly DeltaPresenterOptions Options =
        DeltaPresenterOptions.Default.WithDefaultFloors(RegressionWeights.Default);

    [Fact]
    public void RiseOnALargeBaselineShowsThePercent()
    {
        // From 40 to 60 is a 50% rise, the same figure passed second, and the test expects it
        // shown as a percent.
        var d = DeltaPresenter.Build(AnomalyMetric.Cpu, 50, 40, 60, Options);

        Assert.Equal(DeltaTrend.Up, d.Trend);
        Assert.Equal(DeltaPresentationMode.Percent, d.Mode);
        Assert.Equal(50, d.PercentDelta);
    }

    [Fact]
    public void RiseFromABaselineUnderTheFloorShowsTheAbsoluteChange()
    {
        const long mb = 1024 * 1024;
        // 10 MB to 100 MB is a 900% rise, yet the test expects no percent and a 90 MB absolute
        // delta instead.
        var d = DeltaPresenter.Build(AnomalyMetric.MemoryAvg, 900, 10 * mb, 100 * mb, Options);

        Assert.Equal(DeltaTrend.Up, d.Trend);
        Assert.Equal(DeltaPresentationMode.Absolute, d.Mode);
        Assert.Null(d.PercentDelta);
        Assert.Equal(90 * mb, d.AbsoluteDelta);
    }

    [Fact]
    public void ChangeUnderTheFloorIsFlatAndMissingValuesAreUnavailable()
    {
        // 30 to 33 is only a 10% rise, which the test expects to read as flat; all-null inputs
        // give no mode at all.
        Assert.Equal(DeltaTrend.Flat, DeltaPresenter.Build(AnomalyMetric.Cpu, 10, 30, 33, Options).Trend);
        Assert.Equal(DeltaPresentationMode.Unavailable,
            DeltaPresenter.Build(AnomalyMetric.Cpu, null, null, null, Options).Mode);
    }
}
