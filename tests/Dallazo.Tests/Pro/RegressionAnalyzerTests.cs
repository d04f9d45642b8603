using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Tests.Desktop;
using Dallazo.Tests.Stats;
using Microsoft.Extensions.DependencyInjection;

namespace Dallazo.Tests.Pro;

/// <summary>Pro's regression analyzer as the program registers it, over the SQLite stores, on a fixed clock.</summary>
public sealed class RegressionAnalyzerTests() : DesktopTestHost("regression", s => s.AddSingleton<ISystemClock>(new FixedClock(Now)))
{
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
    private readonly Guid _project = Guid.NewGuid();

    [Fact]
    public async Task SessionWhoseCpuDoubledIsFlagged()
    {
        // Six prior runs at about 30% CPU, then the finished run at twice that.
        var sessions = _provider.GetRequiredService<ISessionStore>();
        double[] priors = [30, 31, 29, 30.5, 29.5, 30];
        for (var i = 0; i < priors.Length; i++)
            await sessions.SaveAsync(Runs.Run(_project, Now.AddDays(-(i + 1)), priors[i]));
        var finished = Runs.Run(_project, Now.AddHours(-1), 60);
        await sessions.SaveAsync(finished);

        var regression = Assert.Single(await _provider.GetRequiredService<IRegressionAnalyzer>().AnalyzeAsync(finished, _project));

        Assert.Equal(finished.Id, regression.SessionId);
        Assert.Equal(AnomalyKind.Regression, regression.Kind);
        Assert.Equal(AnomalyMetric.Cpu, regression.Metric);
        Assert.StartsWith("+", regression.ComparisonText);
    }
}
