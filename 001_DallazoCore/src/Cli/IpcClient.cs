using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Dallazo.Core.Cli;

/// <summary>
/// Client side of the IPC pipe — the CLI (and any other tool) constructs one of
/// these per local server interaction.
///
/// SECURITY
///   The connection target is derived ONLY from <see cref="CliProtocol.PipeName"/>.
///   No argument overrides this, so a caller can never coerce the client into
///   talking to a different pipe.
/// </summary>
public sealed class IpcClient
{
    /// <summary>
    /// Default connect timeout. The CLI fails fast when the server isn't running rather
    /// than hanging — operators get actionable "is the server running?" feedback in
    /// ~5 seconds instead of minutes.
    /// </summary>
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Shorter timeout for liveness probes. Used by callers that need to distinguish
    /// "alive" from "dead" without spending the full connect budget — 500ms is enough
    /// for a local named pipe in any reasonable scenario.
    /// </summary>
    public static readonly TimeSpan PingConnectTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Probe whether a server is currently reachable on <see cref="CliProtocol.PipeName"/>
    /// using a short connect window (<see cref="PingConnectTimeout"/>). Returns false for
    /// a connect timeout, an IO failure or an access denial, without throwing.
    /// </summary>
    /// <remarks>
    /// Only checks that a listening pipe accepts the connection; no request is sent.
    /// </remarks>
    public static async Task<bool> IsServerAliveAsync(CancellationToken ct = default)
    {
        // Connect failures map to false; cancellation through ct is not caught here and still
        // propagates to the caller.
        try
        {
            await using var pipe = OpenClientPipe();
            await pipe.ConnectAsync((int)PingConnectTimeout.TotalMilliseconds, ct)
                      .ConfigureAwait(false);
            return pipe.IsConnected;
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Send a request, stream events back as they arrive. The connect phase is bounded
    /// by <paramref name="connectTimeout"/>; once connected we honour the caller's
    /// token until <see cref="CliDoneEvent"/>.
    /// </summary>
    public static async IAsyncEnumerable<CliEvent> StreamAsync(
        CliRequest request,
        TimeSpan? connectTimeout = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        await using var pipe = OpenClientPipe();

        await pipe.ConnectAsync((int)(connectTimeout ?? DefaultConnectTimeout).TotalMilliseconds, ct)
                  .ConfigureAwait(false);

        // Send one JSON request line. LF terminator, no BOM — symmetric with the server.
        var line = JsonSerializer.Serialize(request, CliProtocol.JsonOptions) + "\n";
        var bytes = Encoding.UTF8.GetBytes(line);
        await pipe.WriteAsync(bytes.AsMemory(), ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);

        // Read line-delimited events until done.
        var readBuf = new byte[4096];
        using var assembler = new MemoryStream();
        while (true)
        {
            int read;
            try
            {
                read = await pipe.ReadAsync(readBuf.AsMemory(), ct).ConfigureAwait(false);
            }
            catch (IOException)
            {
                // Server hung up — surface as done.
                yield break;
            }

            // A zero-byte read means the server closed its end; any partial line left in the
            // assembler is dropped.
            if (read <= 0) yield break;

            int offset = 0;
            while (offset < read)
            {
                // The search starts at offset, so one read holding several events yields each in
                // order and the tail stays buffered for the next read.
                int nl = Array.IndexOf(readBuf, (byte)'\n', offset, read - offset);
                if (nl < 0)
                {
                    assembler.Write(readBuf, offset, read - offset);
                    break;
                }
                assembler.Write(readBuf, offset, nl - offset);
                // Decoding happens only on whole lines, so a multi-byte UTF-8 character split
                // across two reads is never decoded in halves.
                var json = Encoding.UTF8.GetString(assembler.ToArray());
                assembler.SetLength(0);
                offset = nl + 1;

                CliEvent? evt;
                string? parseErrorMessage = null;
                try
                {
                    evt = JsonSerializer.Deserialize<CliEvent>(json, CliProtocol.JsonOptions);
                }
                catch (JsonException ex)
                {
                    evt = null;
                    parseErrorMessage = ex.Message;
                }

                // C# doesn't permit `yield` inside a catch clause in an async iterator,
                // so we stage the diagnostic above and yield it here on the next branch.
                if (parseErrorMessage is not null)
                {
                    // A malformed line ends the stream, since later bytes can no longer be trusted
                    // to line up with event boundaries.
                    yield return new CliErrorEvent("protocol parse failure: " + parseErrorMessage);
                    yield break;
                }

                // A line that deserializes to null, such as the literal null, is skipped rather
                // than ending the stream.
                if (evt is null) continue;

                yield return evt;
                // Done is yielded before the break so the caller sees it; nothing after it on the
                // pipe is read.
                if (evt is CliDoneEvent) yield break;
            }
        }
    }

    /// <summary>Build a NamedPipeClientStream pre-configured for the platform.</summary>
    private static NamedPipeClientStream OpenClientPipe()
    {
        var options = PipeOptions.Asynchronous;
        // CurrentUserOnly is set only on Windows here; the server checks the connecting user on
        // every platform.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Restrict the connection to a pipe owned by the current user.
            options |= PipeOptions.CurrentUserOnly;
        }

        return new NamedPipeClientStream(
            serverName: ".",
            pipeName: CliProtocol.PipeName,
            direction: PipeDirection.InOut,
            options: options);
    }
}
