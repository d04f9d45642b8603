/*
 * Serializes each CliEvent with CliProtocol.JsonOptions into one newline-terminated UTF-8 JSON
 * line and writes it to a caller-supplied stream. A one-slot semaphore ensures only one write runs
 * at a time, so concurrent lines never interleave. After disposal, further writes are silently
 * dropped. Disposal flushes the stream but does not close it.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Dallazo.Core.Cli;

/// <summary>
/// Serializes <see cref="CliEvent"/> to a <see cref="Stream"/> as one JSON
/// line per event, under the writer lock.
/// </summary>
public sealed class CliResponseWriter : IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _disposed;

    public CliResponseWriter(Stream stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    /// <summary>
    /// Channel of parsed requests.
    /// </summary>
    public ChannelReader<CliRequest>? IncomingMessages { get; init; }

    public async Task WriteAsync(CliEvent evt, CancellationToken ct = default)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        var line = JsonSerializer.Serialize(evt, CliProtocol.JsonOptions) + "\n";
        var bytes = Encoding.UTF8.GetBytes(line);

        // Serialization happens before taking the gate, so only the write and flush are
        // serialized. Flushing after every event lets the reader see each line at once.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange lets only the first DisposeAsync call do the work. A failing flush is swallowed
        // so the gate is still disposed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            await _stream.FlushAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore
        }
        _gate.Dispose();
    }
}
