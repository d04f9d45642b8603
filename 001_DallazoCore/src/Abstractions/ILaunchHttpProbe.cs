/*
 * Answers whether a given port responds to an HTTP probe.
 */
namespace Dallazo.Core.Abstractions;

public interface ILaunchHttpProbe
{
    Task<bool> IsRespondingAsync(int port, CancellationToken cancellationToken = default);
}
