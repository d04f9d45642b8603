using Dallazo.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Auth;

/// <summary>
/// Beats <c>/api/heartbeat</c> for the signed-in account at start and then every
/// <see cref="Interval"/>; the tier each answer reports goes to <see cref="AuthService"/>. An
/// unanswered beat tries one token refresh and beats again before it counts as unhealthy.
/// While signed out nothing is sent and the health is left as it was.
/// </summary>
internal sealed class HeartbeatService : IHeartbeatService, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly IAuthApiClient _api;
    private readonly AuthService _auth;
    private readonly IDeviceFingerprintProvider _fingerprint;
    private readonly ILogger<HeartbeatService> _logger;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    public HeartbeatService(
        IAuthApiClient api,
        AuthService auth,
        IDeviceFingerprintProvider fingerprint,
        ILogger<HeartbeatService> logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool IsRunning => _loop is not null;

    public bool IsHealthy { get; private set; } = true;

    public event EventHandler? Invalidated;
    public event EventHandler? Recovered;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_loop is null)
        {
            _cts = new CancellationTokenSource();
            _loop = RunAsync(_cts.Token);
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_loop is not { } loop)
        {
            return;
        }

        _cts!.Cancel();
        try
        {
            await loop.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        _cts.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            await BeatAsync(cancellationToken).ConfigureAwait(false);
        }
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
    }

    private async Task BeatAsync(CancellationToken cancellationToken)
    {
        if (_auth.CurrentAccessToken is not { } token)
        {
            return;
        }

        var fingerprint = _fingerprint.GetFingerprint();
        var response = await _api.HeartbeatAsync(token, fingerprint, cancellationToken).ConfigureAwait(false);
        // The access token may have run out: refresh once and beat again with the new one.
        if (response is null
            && await _auth.RefreshAccessTokenAsync(cancellationToken).ConfigureAwait(false)
            && _auth.CurrentAccessToken is { } fresh)
        {
            response = await _api.HeartbeatAsync(fresh, fingerprint, cancellationToken).ConfigureAwait(false);
        }

        if (response is null)
        {
            _logger.LogDebug("Heartbeat unanswered");
            SetHealthy(false);
            return;
        }

        _auth.ApplyServerTier(response.Tier);
        SetHealthy(true);
    }

    private void SetHealthy(bool healthy)
    {
        if (IsHealthy == healthy)
        {
            return;
        }

        IsHealthy = healthy;
        (healthy ? Recovered : Invalidated)?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _cts?.Cancel();
}
