using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Dallazo.Core.Models;

namespace Dallazo.Core.Logging;

/// <summary>
/// Wraps a bounded channel so producers (Runners, Bootstrappers) never
/// block UI, while letting the logging pipeline drop the oldest entries
/// rather than back-pressure into work that matters.
///
/// On top of the channel (drop-oldest, any number of producers) sits a small
/// ring "tail" buffer so late-attaching viewers can ask for the last
/// <see cref="DefaultTailSize"/> entries after the fact.
///
/// Producers call <see cref="Publish"/>, which mirrors every entry into the
/// ring buffer before writing to the channel. The mirror path runs
/// synchronously; subscribers may inspect the entry but must not block.
/// </summary>
public sealed class LogChannel
{
    public const int DefaultCapacity = 8192;
    public const int DefaultTailSize = 200;

    private readonly Channel<LogEntry> _channel;

    // Ring buffer for late attachers. Fixed size, no allocations at runtime.
    private readonly LogEntry[] _tail;
    private readonly int _tailCapacity;
    private int _tailCount;
    private int _tailNext;
    private readonly object _tailGate = new();

    public LogChannel(int capacity = DefaultCapacity, int tailSize = DefaultTailSize)
    {
        _channel = System.Threading.Channels.Channel.CreateBounded<LogEntry>(new BoundedChannelOptions(capacity)
        {
            // Drop-oldest bounds memory independently of UI refresh latency.
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = false,
        });

        // A non-positive size falls back to the default, so the modulo below never divides by
        // zero.
        _tailCapacity = tailSize > 0 ? tailSize : DefaultTailSize;
        _tail = new LogEntry[_tailCapacity];
    }

    public ChannelWriter<LogEntry> Writer => _channel.Writer;
    public ChannelReader<LogEntry> Reader => _channel.Reader;

    /// <summary>
    /// Fired synchronously on the publishing thread for every entry. Useful
    /// for live observers that want a notification the moment an entry
    /// arrives without spinning a background reader. Keep handlers fast and
    /// lock-free.
    /// </summary>
    public event EventHandler<LogEntry>? Published;

    public bool Publish(LogEntry entry)
    {
        // Updating index and count under the same lock that SnapshotTail takes means a snapshot
        // never sees one without the other.
        lock (_tailGate)
        {
            _tail[_tailNext] = entry;
            _tailNext = (_tailNext + 1) % _tailCapacity;
            if (_tailCount < _tailCapacity)
                _tailCount++;
        }

        // Copying the delegate to a local means a handler removed after the null check is still
        // not a null call.
        var handler = Published;
        if (handler is not null)
        {
            try
            {
                handler(this, entry);
            }
            catch
            {
                // Subscriber failures never block the producer.
            }
        }

        // With DropOldest the write succeeds while the channel is open; after Complete it returns
        // false, but the entry is already in the tail.
        return _channel.Writer.TryWrite(entry);
    }

    /// <summary>
    /// Snapshot the most recent entries published to this channel, oldest first.
    /// Cheap copy; safe to call repeatedly. Useful for seeding subscribers that
    /// attach after log entries were already published.
    /// </summary>
    public IReadOnlyList<LogEntry> SnapshotTail(int limit = int.MaxValue)
    {
        if (limit <= 0)
            return Array.Empty<LogEntry>();

        lock (_tailGate)
        {
            if (_tailCount == 0)
                return Array.Empty<LogEntry>();

            int take = Math.Min(limit, _tailCount);
            // Adding the capacity keeps the dividend non-negative. With capacity 200, next 5 and
            // count 200, the oldest entry sits at index 5.
            int startIndex = (_tailNext - _tailCount + _tailCapacity) % _tailCapacity;
            // If we want fewer than the full ring, skip the oldest part so we keep the newest.
            int skip = _tailCount - take;
            // Skipping the oldest entries keeps only the newest. With start 5, count 200 and limit
            // 50, traversal starts at 155 and wraps through 4.
            int traversalStart = (startIndex + skip) % _tailCapacity;
            var result = new LogEntry[take];
            for (int i = 0; i < take; i++)
                result[i] = _tail[(traversalStart + i) % _tailCapacity];
            return result;
        }
    }

    public void Complete()
    {
        _channel.Writer.TryComplete();
    }
}
