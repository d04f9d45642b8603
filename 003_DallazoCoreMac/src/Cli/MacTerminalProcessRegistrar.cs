using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Throttling;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Cli;

/// <summary>
/// macOS implementation of <see cref="ITerminalProcessRegistrar"/>.
/// Registers a shell session and its root process with the
/// <see cref="MacResourceLimitsThrottler"/>. Registration failures are
/// logged and do not stop the session.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacTerminalProcessRegistrar : ITerminalProcessRegistrar
{
    private readonly MacResourceLimitsThrottler _throttler;
    private readonly ILogger<MacTerminalProcessRegistrar> _logger;

    public MacTerminalProcessRegistrar(IThrottlingService throttler, ILogger<MacTerminalProcessRegistrar> logger)
    {
        // Needs the concrete throttler for Register; any other IThrottlingService fails at
        // construction rather than on first attach.
        _throttler = throttler as MacResourceLimitsThrottler
            ?? throw new ArgumentException("Mac terminal registrar requires MacResourceLimitsThrottler", nameof(throttler));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task AttachAsync(Guid sessionId, int rootPid, CancellationToken cancellationToken = default)
    {
        try
        {
            // Limits are keyed by both the session and its root pid.
            var limits = new SessionResourceLimits(sessionId, rootPid);
            _throttler.Register(sessionId, limits);
        }
        catch (Exception ex)
        {
            // Swallowed on purpose: the terminal session must open even when throttling
            // registration fails.
            _logger.LogWarning(ex, "Failed to register shell session {SessionId} (pid {Pid}) with throttler; sampling may be degraded.", sessionId, rootPid);
        }

        // Completes synchronously; the token is never observed.
        return Task.CompletedTask;
    }
}
