using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Cli;

/// <summary>
/// Named-pipe server for the admin/CLI surface.
/// One request/response or stream per accepted connection.
///
/// SECURITY
///   * Pipe name comes only from <see cref="CliProtocol.PipeName"/>.
///   * The pipe is restricted to the current user (`PipeOptions.CurrentUserOnly`) on every platform.
/// </summary>
public sealed class IpcServer : IAsyncDisposable
{
    /// <summary>Maximum number of server pipe instances, i.e. concurrently connected clients.</summary>
    private const int MaxConcurrentClients = 16;

    /// <summary>
    /// Maximum time the server waits for the client to deliver its request line.
    /// Without this, a client that connects and never sends anything (bug or malice)
    /// holds one of the <see cref="MaxConcurrentClients"/> pipe instances indefinitely and
    /// the server eventually runs out of instances to accept legitimate clients.
    /// </summary>
    private static readonly TimeSpan ReadIdleTimeout = TimeSpan.FromMinutes(30);

    private readonly ICliBridge _bridge;
    private readonly ILogger<IpcServer> _logger;
    private readonly CancellationTokenSource _cts = new();
    private Task? _listenerLoop;
    private int _disposed;

    public IpcServer(ICliBridge bridge, ILogger<IpcServer> logger)
    {
        _bridge = bridge       ?? throw new ArgumentNullException(nameof(bridge));
        _logger = logger       ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Kick off the accept loop on a background task. Idempotent — second call is a no-op.
    /// </summary>
    public void Start()
    {
        if (_listenerLoop is not null) return;
        _listenerLoop = Task.Run(() => RunListenerAsync(_cts.Token));
        _logger.LogInformation(
            "CLI IPC server listening on pipe '{Pipe}'",
            CliProtocol.PipeName);
    }

    private async Task RunListenerAsync(CancellationToken ct)
    {
        // On Unix all instances share one listening socket, which closes when the last waiting
        // instance accepts; the spare instance keeps it listening across each hand-off, so a client
        // that connects meanwhile is queued rather than reset.
        NamedPipeServerStream? spare = null;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = spare ?? CreateServerPipe();
                spare = null;
                spare = CreateServerPipe();
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // Fire-and-forget per connection so a slow client can't stall the listener.
                // Hand `pipe` to the handler and clear our local ref so the catch below
                // never disposes a pipe the handler now owns.
                var ownedPipe = pipe;
                // Clearing the local before the handoff keeps the catch below from disposing a
                // pipe the handler now owns.
                pipe = null;
                // The task is not awaited; HandleConnectionAsync catches everything itself, so no
                // exception goes unobserved.
                _ = HandleConnectionAsync(ownedPipe, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Creating or waiting on the pipe can throw when all MaxConcurrentClients
                // instances are busy; the one-second delay keeps that from spinning.
                _logger.LogWarning(ex, "CLI IPC listener iteration failed; backing off");
                pipe?.Dispose();
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            finally
            {
                pipe = null;
            }
        }
        spare?.Dispose();
    }

    /// <summary>
    /// Build a NamedPipeServerStream pre-configured for the platform.
    /// </summary>
    private static NamedPipeServerStream CreateServerPipe()
    {
        // Asynchronous IO is required so the server can keep many clients warm without
        // dedicating a thread per OS async operation.
        // CurrentUserOnly restricts the pipe to the current user on every platform: on Windows
        // through a security descriptor for the user's primary token, on Unix by checking the
        // connecting peer's user.
        var options = PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly;

        // All instances share one name and the same maxNumberOfServerInstances value; when all 16
        // are connected, the next create throws and the listener backs off.
        return new NamedPipeServerStream(
            pipeName: CliProtocol.PipeName,
            direction: PipeDirection.InOut,
            maxNumberOfServerInstances: MaxConcurrentClients,
            transmissionMode: PipeTransmissionMode.Byte,
            options: options,
            inBufferSize: 8 * 1024,
            outBufferSize: 64 * 1024);
    }

    /// <summary>
    /// Per-connection lifecycle for the CLI IPC server.
    ///
    /// All exceptions are caught and logged at Debug so a misbehaving client can't take
    /// down the listener. The pipe is disposed in the finally block.
    /// </summary>
    private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            var request = await ReadRequestAsync(pipe, ct).ConfigureAwait(false);
            // A null request also covers the idle timeout and a malformed first line, so the
            // client just sees the pipe close with no done event.
            if (request is null) return; // client hung up before sending anything

            // Only bidirectional CLI flows (`shell`'s interactive prompt) need a
            // channel for follow-up requests. Keep the plain request path for
            // streaming-only and one-shot CLI flows.
            bool isInteractive = IsInteractiveRequest(request);

            // SingleReader and SingleWriter hold because only the watcher writes and only the
            // bridge reads through the response writer.
            Channel<CliRequest>? incomingMessages = isInteractive
                ? Channel.CreateUnbounded<CliRequest>(new UnboundedChannelOptions
                {
                    SingleReader = true,
                    SingleWriter = true,
                })
                : null;

            // The cancellation scope must outlive the bridge's full duration AND cover
            // the watcher's lifetime. In interactive mode the watcher also parses
            // newline-delimited follow-up requests.
            using var clientDisconnect = new CancellationTokenSource();
            // The bridge token fires on server shutdown or on a client leave reported by either
            // watcher.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                ct, clientDisconnect.Token);
            // The watcher starts before the bridge runs, so a client that leaves mid-request
            // cancels work that is already in progress.
            var watcher = isInteractive
                ? WatchAndParseMessagesAsync(pipe, incomingMessages!.Writer, clientDisconnect, ct)
                : WatchForClientDisconnectAsync(pipe, clientDisconnect, ct);

            await using var writer = new CliResponseWriter(pipe)
            {
                IncomingMessages = incomingMessages?.Reader,
            };

            try
            {
                await _bridge.HandleAsync(request, writer, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Client went away or server is shutting down. Nothing more to write.
            }
            catch (Exception bex)
            {
                // Bridge contract says handlers should emit CliErrorEvent themselves —
                // this is only the last-resort net for an unexpected throw.
                _logger.LogWarning(bex,
                    "CLI bridge threw while handling {Request}", request.GetType().Name);
                try
                {
                    await writer.WriteAsync(new CliErrorEvent(bex.Message), ct).ConfigureAwait(false);
                }
                catch { /* client already gone */ }
            }
            finally
            {
                try
                {
                    // Done is written on every path, including after an error event, so the
                    // client's stream always has a terminator while the pipe is up.
                    await writer.WriteAsync(new CliDoneEvent(), ct).ConfigureAwait(false);
                }
                catch { /* client gone — handler already exited */ }
                try
                {
                    // Cancelling makes the watcher's loop exit after its next read returns; a read
                    // still parked on the pipe ends only at EOF, server shutdown or disposal.
                    clientDisconnect.Cancel();
                }
                catch { /* disposed — already exited via the parent scope */ }
                // Let the watcher finish before the writer is disposed so the inbound loop
                // isn't still running while the writer is torn down.
                try { await watcher.ConfigureAwait(false); }
                catch { /* swallow so the remaining cleanup still runs */ }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "CLI connection handler exited");
        }
        finally
        {
            // The pipe is disposed only after the watcher has been awaited, so a watcher read
            // never races this disposal.
            try { pipe.Dispose(); } catch { }
        }
    }

    /// <summary>Only <see cref="CliShellRequest"/> sends follow-up messages from the CLI
    /// to the server. All other request types use the one-shot/streaming shape.</summary>
    private static bool IsInteractiveRequest(CliRequest request) =>
        request is CliShellRequest;

    /// <summary>
    /// Read newline-delimited JSON requests from an interactive pipe and push them into
    /// <paramref name="writer"/>. Exits on:
    ///   * EOF on the read side (client closed the pipe), or
    ///   * a JSON parse exception (client sent garbage), or
    ///   * a read failure or a disposed pipe, or
    ///   * <paramref name="serverShutdown"/> being triggered, or
    ///   * <paramref name="clientDisconnect"/> being cancelled by the caller.
    /// Always completes the writer channel on exit so the handler loop drains.
    /// </summary>
    /// <remarks>
    /// Runs on its own task because the read may park indefinitely waiting for the next
    /// follow-up request — e.g. an interactive shell sitting at a prompt with no input.
    /// The handler cancels <paramref name="clientDisconnect"/> and then awaits the returned
    /// task in its finally, before <see cref="CliResponseWriter"/> is disposed.
    /// </remarks>
    private static async Task WatchAndParseMessagesAsync(
        NamedPipeServerStream pipe,
        ChannelWriter<CliRequest> writer,
        CancellationTokenSource clientDisconnect,
        CancellationToken serverShutdown)
    {
        try
        {
            var readBuf = new byte[4096];
            using var assembler = new MemoryStream();

            while (!serverShutdown.IsCancellationRequested
                && !clientDisconnect.IsCancellationRequested)
            {
                // Token = server-shutdown only; the loop condition checks clientDisconnect.
                int read = await pipe.ReadAsync(readBuf.AsMemory(), serverShutdown)
                                     .ConfigureAwait(false);

                // At EOF, any partial follow-up line still in the assembler is discarded.
                if (read <= 0) break; // EOF — client closed its end.

                int offset = 0;
                while (offset < read)
                {
                    int nl = Array.IndexOf(readBuf, (byte)'\n', offset, read - offset);
                    if (nl < 0)
                    {
                        assembler.Write(readBuf, offset, read - offset);
                        break;
                    }
                    assembler.Write(readBuf, offset, nl - offset);

                    var json = Encoding.UTF8.GetString(assembler.ToArray());
                    assembler.SetLength(0);
                    offset = nl + 1;

                    CliRequest? msg;
                    try
                    {
                        msg = JsonSerializer.Deserialize<CliRequest>(json, CliProtocol.JsonOptions);
                    }
                    catch (JsonException)
                    {
                        // Bail the watcher out cleanly — the handler sees a closed
                        // downstream channel and exits without leaking a parse error
                        // onto the wire.
                        return;
                    }

                    if (msg is null) continue;
                    // The channel is unbounded, so this write does not wait on the reader; it can
                    // still throw if the channel is already completed.
                    await writer.WriteAsync(msg, serverShutdown).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            // Complete the channel so the handler's reader sees it closed.
            try { writer.TryComplete(); } catch { /* receiver already gone */ }
            // Cancel clientDisconnect so the handler sees the close.
            try { clientDisconnect.Cancel(); } catch { /* already exited */ }
        }
    }

    /// <summary>
    /// One-way watcher: ReadAsync from the pipe; EOF, an IO error, a disposed pipe or
    /// cancellation means the client went away. This does NOT handle follow-up
    /// commands; any bytes read are discarded.
    /// </summary>
    private static async Task WatchForClientDisconnectAsync(
        NamedPipeServerStream pipe,
        CancellationTokenSource clientDisconnect,
        CancellationToken serverShutdown)
    {
        try
        {
            var buf = new byte[64];
            while (!serverShutdown.IsCancellationRequested
                && !clientDisconnect.IsCancellationRequested)
            {
                int read = await pipe.ReadAsync(buf.AsMemory(), serverShutdown)
                                     .ConfigureAwait(false);

                // EOF = client gone.
                if (read == 0) break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            try { clientDisconnect.Cancel(); } catch { /* already exited */ }
        }
    }

    /// <summary>
    /// Read line-delimited JSON from the pipe until we see a \n. Returns null on
    /// EOF (client hung up), on the idle timeout or cancellation, or on a parse failure.
    /// </summary>
    private static async Task<CliRequest?> ReadRequestAsync(
        NamedPipeServerStream pipe,
        CancellationToken ct)
    {
        // Composite CTS so the read unblocks on whichever comes
        // first: client input, idle timeout, or host shutdown.
        using var readIdleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30-minute window covers the whole first line, not each read, so a client trickling
        // bytes is still cut off.
        readIdleCts.CancelAfter(ReadIdleTimeout);

        var readBuf = new byte[4096];
        using var assembler = new MemoryStream();

        while (true)
        {
            int read;
            try
            {
                read = await pipe.ReadAsync(readBuf.AsMemory(), readIdleCts.Token)
                                 .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }

            if (read <= 0)
            {
                // EOF — client disconnected.
                return null;
            }

            // Only the first newline matters; any bytes after it in the same read are discarded,
            // so a second line sent at once is lost.
            int nl = Array.IndexOf(readBuf, (byte)'\n', 0, read);
            if (nl < 0)
            {
                // No newline yet — accumulate and read again.
                assembler.Write(readBuf, 0, read);
                continue;
            }

            assembler.Write(readBuf, 0, nl);
            var json = Encoding.UTF8.GetString(assembler.ToArray());
            try
            {
                // The request may be null if the line is the JSON literal null; the caller treats
                // that the same as a hang-up.
                return JsonSerializer.Deserialize<CliRequest>(json, CliProtocol.JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    // ASYNC DISPOSAL

    public async ValueTask DisposeAsync()
    {
        // Exchange makes a second or concurrent call return at once, so _cts is disposed only
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try
        {
            _cts.Cancel();
            if (_listenerLoop is not null)
            {
                // After three seconds disposal moves on, so a listener still running meets a
                // disposed _cts.
                try { await _listenerLoop.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
                catch (TimeoutException) { /* listener didn't stop in time */ }
                catch (OperationCanceledException) { /* already cancelled */ }
            }
        }
        finally
        {
            // Connection handlers may still hold tokens from _cts; they were already cancelled
            // above.
            _cts.Dispose();
        }
    }
}
