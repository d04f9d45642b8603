using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Dallazo.Core.Mac.Performance;
using Dallazo.Core.Mac.Throttling;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Networking;

/// <summary>
/// Cuts a session off the network with pf. pf can't match processes, so the block is by port:
/// every local port the session's sockets hold when it is blocked gets a <c>block drop quick</c>
/// rule, in and out, loaded into the anchor <c>com.apple/dallazo.&lt;session&gt;</c> (the
/// default <c>/etc/pf.conf</c> evaluates <c>com.apple/*</c>, so nothing in it changes), and pf is
/// enabled with a reference token. Connections opened later on new ports aren't covered, and
/// connections pf already tracks keep their state until they close. Where the rules can't be
/// loaded (not root, no pfctl, no socket to match) the session is marked
/// <see cref="NetworkBlockState.SoftBlocked"/>: flagged as blocked in the UI, its traffic untouched.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacPfNetworkBlockService : INetworkBlockService
{
    private const string Pfctl = "/sbin/pfctl";

    private readonly ILogger<MacPfNetworkBlockService> _logger;
    private readonly MacResourceLimitsThrottler _throttler;
    private readonly INetworkInspector _inspector;
    private readonly ConcurrentDictionary<Guid, NetworkBlockState> _states = new();
    /// <summary>pf enable tokens (<c>pfctl -E</c>) per blocked session, released on unblock.</summary>
    private readonly ConcurrentDictionary<Guid, string> _tokens = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MacPfNetworkBlockService(ILogger<MacPfNetworkBlockService> logger, MacResourceLimitsThrottler throttler, INetworkInspector inspector)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _throttler = throttler ?? throw new ArgumentNullException(nameof(throttler));
        _inspector = inspector ?? throw new ArgumentNullException(nameof(inspector));
    }

    public event EventHandler<NetworkBlockChangedEventArgs>? StateChanged;

    public NetworkBlockState GetState(Guid sessionId)
        => _states.GetValueOrDefault(sessionId, NetworkBlockState.Allowed);

    public async Task<NetworkBlockState> BlockAsync(IProcessSession session, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = TryLoadRules(session) ? NetworkBlockState.Blocked : NetworkBlockState.SoftBlocked;
            SetState(session.Id, state);
            return state;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task UnblockAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (GetState(sessionId) == NetworkBlockState.Blocked)
            {
                if (!RunPfctl(["-a", Anchor(sessionId), "-F", "rules"], null, out _))
                {
                    _logger.LogWarning("Failed to flush pf anchor for session {SessionId}.", sessionId);
                }
                if (_tokens.TryRemove(sessionId, out var token))
                {
                    RunPfctl(["-X", token], null, out _);
                }
            }
            SetState(sessionId, NetworkBlockState.Allowed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string Anchor(Guid sessionId) => $"com.apple/dallazo.{sessionId:N}";

    private bool TryLoadRules(IProcessSession session)
    {
        if (!File.Exists(Pfctl) || LibcNative.GetEuid() != 0)
        {
            _logger.LogInformation("pfctl or root missing; session {SessionId} is soft-blocked.", session.Id);
            return false;
        }

        var root = _throttler.RootPidOf(session.Id) ?? session.RootPid;
        var pids = MacResourceSampler.WalkTree(root).Keys.ToHashSet();
        var ports = _inspector.Snapshot(pids)
            .Where(c => c.LocalPort > 0)
            .Select(c => (c.Protocol, c.LocalPort))
            .Distinct()
            .ToList();
        if (ports.Count == 0)
        {
            _logger.LogInformation("Session {SessionId} holds no socket to match; soft-blocked.", session.Id);
            return false;
        }

        var rules = string.Concat(ports.Select(p =>
        {
            var proto = p.Protocol == NetworkProtocol.Tcp ? "tcp" : "udp";
            var port = p.LocalPort.ToString(CultureInfo.InvariantCulture);
            return $"block drop quick proto {proto} from any port {port} to any\n"
                + $"block drop quick proto {proto} from any to any port {port}\n";
        }));
        if (!RunPfctl(["-a", Anchor(session.Id), "-f", "-"], rules, out _))
        {
            _logger.LogWarning("pfctl refused the block rules for session {SessionId}; soft-blocked.", session.Id);
            return false;
        }

        // "-E" enables pf (a no-op when it already is) and prints a token that "-X" releases.
        if (RunPfctl(["-E"], null, out var output)
            && output.Split('\n').FirstOrDefault(l => l.StartsWith("Token", StringComparison.Ordinal)) is { } line)
        {
            _tokens[session.Id] = line[(line.IndexOf(':') + 1)..].Trim();
        }
        return true;
    }

    private void SetState(Guid sessionId, NetworkBlockState state)
    {
        if (state == NetworkBlockState.Allowed) _states.TryRemove(sessionId, out _);
        else _states[sessionId] = state;
        StateChanged?.Invoke(this, new NetworkBlockChangedEventArgs(sessionId, state));
    }

    /// <summary>Standard output and error together (pfctl reports the enable token on stderr).</summary>
    private bool RunPfctl(IEnumerable<string> args, string? stdin, out string output)
    {
        output = string.Empty;
        try
        {
            var psi = new ProcessStartInfo(Pfctl)
            {
                UseShellExecute = false,
                RedirectStandardInput = stdin is not null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi)!;
            if (stdin is not null)
            {
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
            }
            var stderr = process.StandardError.ReadToEndAsync();
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            output += "\n" + stderr.Result;
            if (process.ExitCode != 0)
            {
                _logger.LogDebug("pfctl exited {Code}: {Output}", process.ExitCode, output);
            }
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to run pfctl.");
            return false;
        }
    }
}
