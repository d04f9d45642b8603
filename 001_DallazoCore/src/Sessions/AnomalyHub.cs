using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Fans every anomaly the detectors publish out to the live subscribers.
/// </summary>
public sealed class AnomalyHub : IAnomalyHub
{
    private readonly ILogger<AnomalyHub> _logger;
    private readonly List<Action<Anomaly>> _handlers = new();

    public AnomalyHub(ILogger<AnomalyHub> logger) => _logger = logger;

    public void Publish(Anomaly anomaly)
    {
        Action<Anomaly>[] handlers;
        // The copy lets handlers run outside the lock and subscribe or unsubscribe during a
        // publish. A handler removed meanwhile may still get this anomaly.
        lock (_handlers) { handlers = _handlers.ToArray(); }
        foreach (var handler in handlers)
        {
            // A throwing subscriber is logged and does not stop the others.
            try { handler(anomaly); }
            catch (Exception ex) { _logger.LogWarning(ex, "An anomaly subscriber threw"); }
        }
    }

    public IDisposable Subscribe(Action<Anomaly> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_handlers) { _handlers.Add(handler); }
        return new Subscription(this, handler);
    }

    private sealed class Subscription(AnomalyHub hub, Action<Anomaly> handler) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // A second Dispose does nothing. Remove drops one matching entry, so a handler added
            // twice needs both subscriptions disposed.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (hub._handlers) { hub._handlers.Remove(handler); }
        }
    }
}
