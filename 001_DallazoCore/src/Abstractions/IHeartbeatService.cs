/*
 * Exposes a heartbeat that starts and stops, with running and healthy flags plus Invalidated and
 * Recovered events.
 */
namespace Dallazo.Core.Abstractions;

public interface IHeartbeatService
{
    bool IsRunning { get; }
    bool IsHealthy { get; }

    event EventHandler Invalidated;
    event EventHandler Recovered;

    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
}
