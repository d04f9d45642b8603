/*
 * Raises events that carry the process session when it starts and when it exits.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ISessionLifecycleEvents
{
    event EventHandler<IProcessSession>? SessionStarted;

    event EventHandler<IProcessSession>? SessionExited;
}
