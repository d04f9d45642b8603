/*
 * Turns a launch request into a process session asynchronously.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IProcessLauncher
{
    Task<IProcessSession> LaunchAsync(LaunchRequest request, CancellationToken cancellationToken = default);
}
