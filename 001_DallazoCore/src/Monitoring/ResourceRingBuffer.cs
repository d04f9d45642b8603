namespace Dallazo.Core.Monitoring;

using System.Collections;
using Models;

/// <summary>
/// Fixed capacity ring buffer of <see cref="ResourceSnapshot"/>
/// records. The monitoring engine appends one sample per polling tick and
/// readers take them out in insertion order; the ring eviction policy is
/// oldest first, so once the capacity fills only the most recent window
/// of history is kept.
///
/// Exposing the data two ways — a thread-safe snapshot
/// (<see cref="ToArraySnapshot"/>) and a forward iterating enumerator
/// (<see cref="GetEnumerator"/>) — lets the chart layer take a point in
/// time copy while the engine keeps sampling.
/// </summary>
public sealed class ResourceRingBuffer : IReadOnlyList<ResourceSnapshot>
{
    private readonly ResourceSnapshot[] _buffer;
    /// <summary>
    /// _head is the next write slot. Once the buffer is full, it is also the oldest entry.
    /// </summary>
    private int _head;
    private int _count;
    private readonly object _gate = new();

    public ResourceRingBuffer(int capacity)
    {
        if (capacity <= 0) { throw new ArgumentOutOfRangeException(nameof(capacity)); }
        _buffer = new ResourceSnapshot[capacity];
    }

    public int Capacity => _buffer.Length;
    public int Count
    {
        get { lock (_gate) { return _count; } }
    }

    public ResourceSnapshot this[int index]
    {
        get
        {
            lock (_gate)
            {
                // The unsigned cast rejects negative indexes and indexes at or above _count in a
                // single comparison.
                if ((uint)index >= (uint)_count) { throw new ArgumentOutOfRangeException(nameof(index)); }
                // Until the buffer is full, entries run from 0. After that, the oldest entry sits
                // at _head. Example: capacity 3 after 4 adds gives _head=1, so index 0 maps to
                // slot 1.
                var start = _count < _buffer.Length ? 0 : _head;
                return _buffer[(start + index) % _buffer.Length];
            }
        }
    }

    public void Add(in ResourceSnapshot snapshot)
    {
        lock (_gate)
        {
            _buffer[_head] = snapshot;
            // The write overwrites the oldest entry once full. _count stays capped at the
            // capacity.
            _head = (_head + 1) % _buffer.Length;
            if (_count < _buffer.Length) { _count++; }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clearing the array drops references to old snapshots, not only the counters.
            Array.Clear(_buffer, 0, _buffer.Length);
            _head = 0;
            _count = 0;
        }
    }

    /// <summary>
    /// Takes a point in time copy of the current contents. Returns a
    /// brand new array held in insertion order so charting components
    /// can read the values without holding the internal lock.
    /// </summary>
    public ResourceSnapshot[] ToArraySnapshot()
    {
        lock (_gate)
        {
            var copy = new ResourceSnapshot[_count];
            var start = _count < _buffer.Length ? 0 : _head;
            for (int i = 0; i < _count; i++)
            {
                copy[i] = _buffer[(start + i) % _buffer.Length];
            }
            return copy;
        }
    }

    public IEnumerator<ResourceSnapshot> GetEnumerator()
    {
        // Enumerates a copy, so adds during the loop neither affect it nor throw.
        return ((IEnumerable<ResourceSnapshot>)ToArraySnapshot()).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
