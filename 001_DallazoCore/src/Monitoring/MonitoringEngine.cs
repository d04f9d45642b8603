namespace Dallazo.Core.Monitoring;

using Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Models;

/// <summary>
/// Samples one session through <see cref="IResourceSampler"/> every
/// <see cref="MonitoringOptions.SampleInterval"/> until the session exits or the engine is
/// disposed. Each snapshot goes into the history ring buffer and out through <see cref="Sampled"/>.
/// </summary>
public sealed class MonitoringEngine : IAsyncDisposable
{
    private readonly IResourceSampler _sampler;
    private readonly MonitoringOptions _options;
    private readonly ILogger<MonitoringEngine> _logger;
    private readonly ResourceRingBuffer _history;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;

    public MonitoringEngine(IResourceSampler sampler, IOptions<MonitoringOptions> options, ILogger<MonitoringEngine> logger)
    {
        _sampler = sampler ?? throw new ArgumentNullException(nameof(sampler));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _history = new ResourceRingBuffer(Math.Max(1, _options.HistoryCapacity));
    }

    public event EventHandler<SessionSnapshot>? Sampled;

    /// <summary>
    /// A copy of the buffered samples, oldest first.
    /// </summary>
    public IReadOnlyList<ResourceSnapshot> History
    {
        get
        {
            lock (_history) { return _history.ToArraySnapshot(); }
        }
    }

    /// <summary>
    /// Starts the sampling loop; a second call does nothing.
    /// </summary>
    public Task StartAsync(IProcessSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        _loop ??= Task.Run(() => RunAsync(session, _cts.Token));
        return Task.CompletedTask;
    }

    private async Task RunAsync(IProcessSession session, CancellationToken ct)
    {
        var interval = _options.SampleInterval > TimeSpan.Zero ? _options.SampleInterval : TimeSpan.FromSeconds(1);
        using var timer = new PeriodicTimer(interval);
        try
        {
            do
            {
                if (session.State is SessionState.Exited or SessionState.Faulted) break;
                SessionSnapshot snapshot;
                try
                {
                    snapshot = await _sampler.SampleAsync(session, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Sampling session {SessionId} failed", session.Id);
                    continue;
                }

                lock (_history) { _history.Add(snapshot.Aggregate); }
                try { Sampled?.Invoke(this, snapshot); }
                catch (Exception ex) { _logger.LogWarning(ex, "Sampled handler for session {SessionId} threw", session.Id); }
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        if (_loop is not null)
        {
            try { await _loop.ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogDebug(ex, "Monitoring loop ended with an error"); }
        }
        _cts.Dispose();
    }
}
