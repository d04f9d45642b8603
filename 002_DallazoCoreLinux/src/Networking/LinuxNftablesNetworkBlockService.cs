/*
 * Blocks and unblocks a session's network access by running the nft command line, and records the
 * result per session. BlockAsync and UnblockAsync run one at a time behind a semaphore, so rule
 * additions, listings and deletions never interleave. Each change updates _states and raises
 * StateChanged. Rules are tagged with the session id as a comment, which is how DeleteRules finds
 * them later.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Interop;
using Dallazo.Core.Linux.Throttling;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Networking;

/// <summary>
/// Cuts a session off the network with an nftables rule that drops every packet sent from a
/// socket of the session's cgroup (<c>socket cgroupv2 level 2 "dallazo/&lt;session&gt;"</c>) in
/// table <c>inet dallazo</c>. Where the rule can't be set (no <c>nft</c>, not root, or the
/// session has no cgroup) the session is marked <see cref="NetworkBlockState.SoftBlocked"/>:
/// flagged as blocked in the UI, its traffic untouched.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxNftablesNetworkBlockService : INetworkBlockService
{
    private const string Table = "dallazo";
    private const string Chain = "output";
    /// <summary>
    /// Checked in order on every block and unblock; the first path that exists is used.
    /// </summary>
    private static readonly string[] NftCandidates = ["/usr/sbin/nft", "/sbin/nft", "/usr/bin/nft"];

    private readonly ILogger<LinuxNftablesNetworkBlockService> _logger;
    private readonly LinuxCgroupsThrottler _throttler;
    /// <summary>
    /// Holds only Blocked and SoftBlocked sessions. Allowed is stored as absence, which GetState
    /// turns back into Allowed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, NetworkBlockState> _states = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LinuxNftablesNetworkBlockService(ILogger<LinuxNftablesNetworkBlockService> logger, LinuxCgroupsThrottler throttler)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _throttler = throttler ?? throw new ArgumentNullException(nameof(throttler));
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
            // Blocking the same session again reruns the script and appends another rule with the
            // same comment. Unblocking removes every rule that carries it.
            var state = TryAddRule(session.Id) ? NetworkBlockState.Blocked : NetworkBlockState.SoftBlocked;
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
            // Only a Blocked session has rules in nft; a soft-blocked session just has its state
            // cleared. StateChanged fires even when the session was already Allowed.
            if (GetState(sessionId) == NetworkBlockState.Blocked)
            {
                DeleteRules(sessionId);
            }
            SetState(sessionId, NetworkBlockState.Allowed);
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool TryAddRule(Guid sessionId)
    {
        var nft = NftCandidates.FirstOrDefault(File.Exists);
        if (nft is null || LibcNative.GetEuid() != 0)
        {
            _logger.LogInformation("nft or root missing; session {SessionId} is soft-blocked.", sessionId);
            return false;
        }
        // The rule matches on the session's cgroup path, so a session whose cgroup lists no pids
        // is soft-blocked instead.
        if (_throttler.EnumerateCgroupPids(sessionId).Count == 0)
        {
            _logger.LogInformation("Session {SessionId} has no cgroup to match; soft-blocked.", sessionId);
            return false;
        }

        // "add" is idempotent for the table and chain, so every block can run the full script.
        var script =
            $"add table inet {Table}\n" +
            $"add chain inet {Table} {Chain} {{ type filter hook output priority 0 ; }}\n" +
            $"add rule inet {Table} {Chain} socket cgroupv2 level 2 \"dallazo/{sessionId:N}\" counter drop comment \"{sessionId:N}\"\n";
        // The script is piped to nft on standard input through "-f -". The session id uses format
        // N (32 hex digits, no hyphens) both in the cgroup path and in the comment that
        // DeleteRules searches for.
        if (RunNft(nft, ["-f", "-"], script, out _)) return true;
        _logger.LogWarning("nft refused the block rule for session {SessionId}; soft-blocked.", sessionId);
        return false;
    }

    /// <summary>Finds the session's rules by their comment in <c>nft -a list chain</c> and deletes them by handle.</summary>
    private void DeleteRules(Guid sessionId)
    {
        var nft = NftCandidates.FirstOrDefault(File.Exists);
        // If nft is missing or the listing fails, nothing is deleted, yet UnblockAsync still marks
        // the session Allowed.
        if (nft is null || !RunNft(nft, ["-a", "list", "chain", "inet", Table, Chain], null, out var listing)) return;
        var marker = $"comment \"{sessionId:N}\"";
        foreach (var line in listing.Split('\n'))
        {
            // With -a, nft ends each rule line with "# handle N". The text after the last such
            // marker is the handle, so a line ending "# handle 7" yields "7".
            var at = line.LastIndexOf("# handle ", StringComparison.Ordinal);
            if (!line.Contains(marker, StringComparison.Ordinal) || at < 0) continue;
            var handle = line[(at + "# handle ".Length)..].Trim();
            if (!RunNft(nft, ["delete", "rule", "inet", Table, Chain, "handle", handle], null, out _))
            {
                _logger.LogWarning("Failed to delete nft rule {Handle} for session {SessionId}.", handle, sessionId);
            }
        }
    }

    private void SetState(Guid sessionId, NetworkBlockState state)
    {
        if (state == NetworkBlockState.Allowed) _states.TryRemove(sessionId, out _);
        else _states[sessionId] = state;
        // Raised synchronously while the caller holds the gate, so handlers finish before the next
        // block or unblock starts.
        StateChanged?.Invoke(this, new NetworkBlockChangedEventArgs(sessionId, state));
    }

    private bool RunNft(string nft, IEnumerable<string> args, string? stdin, out string stdout)
    {
        stdout = string.Empty;
        try
        {
            var psi = new ProcessStartInfo(nft)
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
                // Closing stdin signals end of input, which lets nft finish reading the script.
                process.StandardInput.Close();
            }
            // Standard error is drained asynchronously while standard output is read to its end.
            // That way neither pipe fills up and stalls nft while the other is being read.
            var stderr = process.StandardError.ReadToEndAsync();
            stdout = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                _logger.LogDebug("nft exited {Code}: {Error}", process.ExitCode, stderr.Result);
            }
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // Any start or I/O exception counts as failure. TryAddRule turns that into a soft
            // block, and DeleteRules into a skipped deletion.
            _logger.LogDebug(ex, "Failed to run nft.");
            return false;
        }
    }
}
