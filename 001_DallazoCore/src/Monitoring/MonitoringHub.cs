/*
 * Creates one monitoring engine per session when the session manager reports a start, keeps it in
 * a concurrent map keyed by session id, and disposes it on exit, on a failed start, or when the
 * hub is disposed. Each engine sample is stored as the slot's latest snapshot and passed to every
 * handler registered through Subscribe. The handle returned by Subscribe removes its handler from
 * that slot's list. Once a session's slot is gone, lookups return empty results and late handle
 * disposals do nothing.
 */
namespace Dallazo.Core.Monitoring;

using System.Collections.Concurrent;
using Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Models;
using Sessions;

/// <summary>
/// Owns one <see cref="MonitoringEngine"/> per active session, following
/// session lifetimes (subscribed to <see cref="SessionManager.SessionStarted"/> /
/// <see cref="SessionManager.SessionExited"/>). Fans the engine's
/// <see cref="MonitoringEngine.Sampled"/> stream out to any
/// number of UI subscribers and exposes
/// <see cref="TryGetLatest"/> for non-subscribing dashboards.
///
/// Subscribers must be removed when the session ends — see
/// <see cref="OnSessionExited"/> — otherwise the per-session disposal of the
/// underlying engine leaves stale event handlers behind.
/// </summary>
public sealed class MonitoringHub : IMonitoringHub, IAsyncDisposable
{
    private readonly IResourceSampler _sampler;
    private readonly IOptions<MonitoringOptions> _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<MonitoringHub> _logger;
    private readonly SessionManager _sessions;
    /// <summary>
    /// Each lookup in this class treats a missing slot as an ended session.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SessionSlot> _slots = new();
    private bool _disposed;

    public MonitoringHub(
        IResourceSampler sampler,
        IOptions<MonitoringOptions> options,
        ILoggerFactory loggerFactory,
        ILogger<MonitoringHub> logger,
        SessionManager sessions)
    {
        _sampler = sampler ?? throw new ArgumentNullException(nameof(sampler));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));

        // These handlers are detached again in DisposeAsync, so the manager stops calling into a
        // disposed hub.
        _sessions.SessionStarted += OnSessionStarted;
        _sessions.SessionExited += OnSessionExited;
    }

    public IDisposable Subscribe(Guid sessionId, Action<SessionSnapshot> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        if (!_slots.TryGetValue(sessionId, out var slot))
        {
            // Returning an empty handle avoids forcing callers to guard
            // against the race where subscription lands after the engine
            // is disposed for the target session.
            return EmptySubscription.Instance;
        }
        // The list has its own per-slot lock because OnEngineSampled copies it from the engine's
        // sampling callback while callers add and remove handlers.
        lock (slot.Gate)
        {
            slot.Subscribers.Add(handler);
        }
        // Removal matches by delegate equality, so subscribing the same handler twice adds two
        // entries and each handle removes one of them.
        return new Subscription(this, sessionId, handler);
    }

    /// <summary>
    /// Latest stays null until the engine raises its first sample.
    /// </summary>
    public SessionSnapshot? TryGetLatest(Guid sessionId) =>
        _slots.TryGetValue(sessionId, out var slot) ? slot.Latest : null;

    public IReadOnlyList<ResourceSnapshot> GetHistory(Guid sessionId) =>
        _slots.TryGetValue(sessionId, out var slot) ? slot.Engine.History : Array.Empty<ResourceSnapshot>();

    private void OnSessionStarted(object? sender, IProcessSession session)
    {
        if (_disposed) { return; }

        var engine = new MonitoringEngine(_sampler, _options, _loggerFactory.CreateLogger<MonitoringEngine>());
        var slot = new SessionSlot { Engine = engine };
        var sid = session.Id;

        // The callback captures only the id and looks the slot up on each sample, so a sample
        // arriving after exit finds no slot and is dropped.
        engine.Sampled += (_, snap) => OnEngineSampled(sid, snap);

        // The slot is added before the engine starts, so samples raised during start already find
        // it.
        if (!_slots.TryAdd(sid, slot))
        {
            // SessionManager should never raise SessionStarted twice for
            // the same id, but if it does, our second engine would leak.
            _logger.LogWarning("MonitoringHub already tracks session {SessionId}; ignoring duplicate SessionStarted", sid);
            return;
        }

        try { engine.StartAsync(session); }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start monitoring engine for session {SessionId}", sid);
            // The failed engine's slot is dropped so Subscribe and TryGetLatest treat the session
            // as ended; disposal runs without being awaited and logs its own errors.
            _slots.TryRemove(sid, out _);
            _ = DisposeEngineAsync(engine, sid);
        }
    }

    private void OnSessionExited(object? sender, IProcessSession session)
    {
        if (!_slots.TryRemove(session.Id, out var slot)) { return; }
        // Disposal is not awaited, so the session manager's event handler returns at once;
        // failures are logged inside DisposeEngineAsync.
        _ = DisposeEngineAsync(slot.Engine, session.Id);
    }

    private async Task DisposeEngineAsync(MonitoringEngine engine, Guid sessionId)
    {
        try { await engine.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Disposing engine for session {SessionId} failed", sessionId);
        }
    }

    private void OnEngineSampled(Guid sessionId, SessionSnapshot snap)
    {
        if (!_slots.TryGetValue(sessionId, out var slot)) { return; }

        slot.Latest = snap;
        Action<SessionSnapshot>[] handlers;
        // Handlers are copied under the lock and called outside it, so a handler can subscribe or
        // dispose its handle without waiting on Gate, and a throwing handler is logged without
        // stopping the rest.
        lock (slot.Gate)
        {
            handlers = slot.Subscribers.Count == 0
                ? Array.Empty<Action<SessionSnapshot>>()
                : slot.Subscribers.ToArray();
        }
        foreach (var h in handlers)
        {
            try { h(snap); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Sample subscriber for session {SessionId} threw", sessionId);
            }
        }
    }

    private void RemoveSubscriber(Guid sessionId, Action<SessionSnapshot> handler)
    {
        if (!_slots.TryGetValue(sessionId, out var slot)) { return; }
        lock (slot.Gate)
        {
            slot.Subscribers.Remove(handler);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) { return; }
        _disposed = true;

        _sessions.SessionStarted -= OnSessionStarted;
        _sessions.SessionExited -= OnSessionExited;

        // Engines are disposed one after another, each awaited before the next starts.
        foreach (var (id, slot) in _slots)
        {
            await DisposeEngineAsync(slot.Engine, id).ConfigureAwait(false);
        }
        _slots.Clear();
    }

    private sealed class SessionSlot
    {
        public required MonitoringEngine Engine { get; init; }
        public SessionSnapshot? Latest { get; set; }
        public List<Action<SessionSnapshot>> Subscribers { get; } = new();
        public object Gate { get; } = new();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly MonitoringHub _hub;
        private readonly Guid _sessionId;
        /// <summary>
        /// Cleared on the first Dispose, so further calls return without touching the hub.
        /// </summary>
        private Action<SessionSnapshot>? _handler;

        public Subscription(MonitoringHub hub, Guid sessionId, Action<SessionSnapshot> handler)
        {
            _hub = hub;
            _sessionId = sessionId;
            _handler = handler;
        }

        public void Dispose()
        {
            var h = _handler;
            if (h is null) { return; }
            _handler = null;
            _hub.RemoveSubscriber(_sessionId, h);
        }
    }

    private sealed class EmptySubscription : IDisposable
    {
        /// <summary>
        /// One shared instance is returned for unknown sessions; disposing it has no effect.
        /// </summary>
        public static readonly EmptySubscription Instance = new();
        public void Dispose() { }
    }
}
