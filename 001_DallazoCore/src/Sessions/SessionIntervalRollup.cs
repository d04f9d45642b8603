/*
 * Groups a stream of resource samples into fixed-length time windows and produces one summary of
 * averages and peaks per window. Observe feeds in each sample. The first sample sets the window
 * start, and a later sample at least IntervalSeconds past that start closes the window, returns
 * its snapshot and opens the next window. Complete flushes a partly filled window at the end. Add,
 * BuildSnapshot and Reset share the running sums, peaks and counts held in the fields.
 */
using System;
using Dallazo.Core.Models;

namespace Dallazo.Core.Sessions;

/// <summary>
/// Accumulates monitor samples into one SessionIntervalSnapshot per wall-clock window.
/// The first monitor sample opens the first window and counts towards its averages.
/// </summary>
public sealed class SessionIntervalRollup
{
    private readonly int _intervalSeconds;
    /// <summary>
    /// Null until the first sample arrives; after that it holds the timestamp of the sample that
    /// opened the current window.
    /// </summary>
    private DateTimeOffset? _windowStart;
    private int _sampleCount;

    private double _cpuSum;
    /// <summary>
    /// Running peaks start at zero and only rise for larger readings, so a window whose readings
    /// are all zero or negative reports a peak of zero.
    /// </summary>
    private double _peakCpu;
    private double _coresSum;
    private double _peakCores;
    private double _memSum;
    private long _peakMem;
    private long _freqSum;
    private long _peakFreq;
    /// <summary>
    /// Counts only samples with a positive frequency, so the frequency average ignores samples that
    /// report zero.
    /// </summary>
    private int _freqSampleCount;
    private long _diskReadSum;
    private long _peakDiskRead;
    private long _diskWriteSum;
    private long _peakDiskWrite;
    private long _netSentSum;
    private long _peakNetSent;
    private long _netRecvSum;
    private long _peakNetRecv;
    /// <summary>
    /// GPU averages divide by these counts rather than by _sampleCount, so samples without GPU
    /// support do not pull the averages down. The VRAM count is always a subset of the GPU count.
    /// </summary>
    private int _gpuSampleCount;
    private int _gpuVramSampleCount;
    private double _gpuPercentSum;
    private double _peakGpuPercent;
    private double _gpuDedicatedSum;
    private long _peakGpuDedicated;
    private double _gpuSharedSum;
    private long _peakGpuShared;

    public SessionIntervalRollup(int intervalSeconds)
    {
        if (intervalSeconds < 1)
            throw new ArgumentOutOfRangeException(nameof(intervalSeconds), "Interval must be at least 1 second.");
        _intervalSeconds = intervalSeconds;
    }

    public int IntervalSeconds => _intervalSeconds;
    public bool HasData => _sampleCount > 0;

    /// <summary>
    /// Adds a monitor sample. Returns a completed snapshot when the current window has closed.
    /// The sample whose timestamp crosses the duration is not added to that closed window —
    /// it becomes the first sample of the next window.
    /// </summary>
    public SessionIntervalSnapshot? Observe(ResourceSnapshot s, Guid sessionId)
    {
        // The first sample ever observed opens the first window and is counted in it.
        if (_windowStart is null)
        {
            _windowStart = s.Timestamp;
            Add(s);
            return null;
        }

        // With a 60-second interval and a start of 10:00:00, a sample at 10:00:59.9 joins the
        // window, while one at 10:01:00 (exactly 60 seconds) closes it.
        if ((s.Timestamp - _windowStart.Value).TotalSeconds >= _intervalSeconds)
        {
            // The snapshot must be built before Reset, because Reset clears the sums it reads.
            var completed = BuildSnapshot(sessionId);
            Reset();
            _windowStart = s.Timestamp;
            Add(s);   // first sample of the next window
            return completed;
        }

        Add(s);
        return null;
    }

    public SessionIntervalSnapshot? Complete(Guid sessionId)
    {
        // Returns null when nothing has been added since the last reset, so callers can call this
        // unconditionally at shutdown.
        if (_windowStart is null || _sampleCount == 0) return null;
        var snap = BuildSnapshot(sessionId);
        Reset();
        return snap;
    }

    /// <summary>
    /// Folds one sample into the current window's sums, peaks and per-metric counts.
    /// </summary>
    private void Add(ResourceSnapshot s)
    {
        _sampleCount++;

        _cpuSum += s.CpuPercent;
        if (s.CpuPercent > _peakCpu) _peakCpu = s.CpuPercent;

        _coresSum += s.CpuCoresUsed;
        if (s.CpuCoresUsed > _peakCores) _peakCores = s.CpuCoresUsed;

        _memSum += s.WorkingSetBytes;
        if (s.WorkingSetBytes > _peakMem) _peakMem = s.WorkingSetBytes;

        // A frequency of zero or less is treated as unavailable rather than as a real reading.
        if (s.CpuFrequencyMhz > 0)
        {
            _freqSum += s.CpuFrequencyMhz;
            _freqSampleCount++;
            if (s.CpuFrequencyMhz > _peakFreq) _peakFreq = s.CpuFrequencyMhz;
        }

        _diskReadSum += s.DiskReadBytesPerSec;
        if (s.DiskReadBytesPerSec > _peakDiskRead) _peakDiskRead = s.DiskReadBytesPerSec;

        _diskWriteSum += s.DiskWriteBytesPerSec;
        if (s.DiskWriteBytesPerSec > _peakDiskWrite) _peakDiskWrite = s.DiskWriteBytesPerSec;

        _netSentSum += s.NetworkSentBytesPerSec;
        if (s.NetworkSentBytesPerSec > _peakNetSent) _peakNetSent = s.NetworkSentBytesPerSec;

        _netRecvSum += s.NetworkReceivedBytesPerSec;
        if (s.NetworkReceivedBytesPerSec > _peakNetRecv) _peakNetRecv = s.NetworkReceivedBytesPerSec;

        // VRAM figures are counted only when the GPU itself is supported, even if the VRAM flag is
        // set.
        if (s.GpuSupported)
        {
            _gpuSampleCount++;
            _gpuPercentSum += s.GpuPercent;
            if (s.GpuPercent > _peakGpuPercent) _peakGpuPercent = s.GpuPercent;

            if (s.GpuVramSupported)
            {
                _gpuVramSampleCount++;
                _gpuDedicatedSum += s.GpuDedicatedVramBytes;
                if (s.GpuDedicatedVramBytes > _peakGpuDedicated) _peakGpuDedicated = s.GpuDedicatedVramBytes;
                _gpuSharedSum += s.GpuSharedVramBytes;
                if (s.GpuSharedVramBytes > _peakGpuShared) _peakGpuShared = s.GpuSharedVramBytes;
            }
        }
    }

    private SessionIntervalSnapshot BuildSnapshot(Guid sessionId)
    {
        // Math.Max prevents division by zero, so an empty window yields averages of zero instead
        // of NaN or an exception.
        var n = Math.Max(1, _sampleCount);
        // Long sums (frequency, disk and network) use integer division, so their averages
        // truncate. For example, 3001 and 3002 MHz average to 3001. Metrics with no qualifying
        // samples become null rather than zero.
        return new SessionIntervalSnapshot(
            Guid.NewGuid(),
            sessionId,
            _windowStart ?? DateTimeOffset.UtcNow,
            _intervalSeconds,
            _sampleCount,
            AvgCpuPercent:      _cpuSum / n,
            PeakCpuPercent:     _peakCpu,
            AvgMemoryBytes:     (long)(_memSum / n),
            PeakMemoryBytes:    _peakMem,
            AvgCpuCoresUsed:    _coresSum / n,
            PeakCpuCoresUsed:   _peakCores,
            AvgCpuFrequencyMhz: _freqSampleCount > 0 ? _freqSum / _freqSampleCount : null,
            PeakCpuFrequencyMhz:_peakFreq > 0 ? _peakFreq : null,
            AvgDiskReadBps:     _diskReadSum / n,
            PeakDiskReadBps:    _peakDiskRead,
            AvgDiskWriteBps:    _diskWriteSum / n,
            PeakDiskWriteBps:   _peakDiskWrite,
            AvgNetSentBps:      _netSentSum / n,
            PeakNetSentBps:     _peakNetSent,
            AvgNetReceivedBps:  _netRecvSum / n,
            PeakNetReceivedBps: _peakNetRecv,
            AvgGpuPercent:      _gpuSampleCount > 0 ? _gpuPercentSum / _gpuSampleCount : null,
            PeakGpuPercent:     _gpuSampleCount > 0 ? _peakGpuPercent : null,
            AvgGpuDedicatedVramBytes: _gpuVramSampleCount > 0 ? (long)(_gpuDedicatedSum / _gpuVramSampleCount) : null,
            PeakGpuDedicatedVramBytes:_gpuVramSampleCount > 0 ? _peakGpuDedicated : null,
            AvgGpuSharedVramBytes:    _gpuVramSampleCount > 0 ? (long)(_gpuSharedSum / _gpuVramSampleCount) : null,
            PeakGpuSharedVramBytes:   _gpuVramSampleCount > 0 ? _peakGpuShared : null);
    }

    /// <summary>
    /// Leaves _windowStart as it is. Observe sets the new start right after calling this, while
    /// after Complete the old start remains.
    /// </summary>
    private void Reset()
    {
        _sampleCount = 0;
        _cpuSum = _peakCpu = 0;
        _coresSum = _peakCores = 0;
        _memSum = 0; _peakMem = 0;
        _freqSum = _peakFreq = 0; _freqSampleCount = 0;
        _diskReadSum = _peakDiskRead = 0;
        _diskWriteSum = _peakDiskWrite = 0;
        _netSentSum = _peakNetSent = 0;
        _netRecvSum = _peakNetRecv = 0;
        _gpuSampleCount = 0; _gpuVramSampleCount = 0;
        _gpuPercentSum = _peakGpuPercent = 0;
        _gpuDedicatedSum = 0; _peakGpuDedicated = 0;
        _gpuSharedSum = 0; _peakGpuShared = 0;
    }
}
