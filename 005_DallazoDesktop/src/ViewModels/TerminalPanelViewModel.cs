using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Models;
using Dallazo.Desktop.Services;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The attached session's output (stdout, stderr and Dallazo's own system lines), for the Monitor
/// page's Output tab and the floating terminal window. It starts from the session's log tail and
/// then follows its live lines; colour escapes are stripped, as the view shows plain text.
/// </summary>
public sealed partial class TerminalPanelViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>Older lines fall off the top past this count.</summary>
    public const int MaxLines = 2000;

    private static readonly Regex AnsiEscape = new(@"\x1B(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])", RegexOptions.Compiled);

    private readonly UiThreadDispatcher _ui;
    private Attachment? _attachment;

    [ObservableProperty] private bool _isAttached;

    [ObservableProperty] private int _rootPid;

    public TerminalPanelViewModel(UiThreadDispatcher ui) => _ui = ui;

    public ObservableCollection<TerminalLine> Lines { get; } = new();

    public async Task AttachAsync(IProcessSession session)
    {
        await DetachAsync().ConfigureAwait(false);
        var attachment = new Attachment();
        _attachment = attachment;
        // Lines published from here on queue up; the tail taken below on the UI thread may hold
        // some of them too, and those are skipped once when the queue is drained.
        attachment.Subscription = session.SubscribeLogs(entry =>
        {
            attachment.Pending.Enqueue(entry);
            _ui.Post(() => Drain(attachment));
        });
        // Called on the UI thread (the Monitor page attaches from there), the tail is taken at once,
        // so the caller's continuation stays on the UI thread.
        void Seed()
        {
            if (_attachment != attachment) return;
            Lines.Clear();
            foreach (var entry in session.SnapshotLogTail(MaxLines))
            {
                attachment.Seeded.Add(entry);
                Append(entry);
            }
            attachment.IsSeeded = true;
            RootPid = session.RootPid;
            IsAttached = true;
            Drain(attachment);
        }
        if (_ui.IsOnUiThread) Seed();
        else await _ui.InvokeAsync(Seed).ConfigureAwait(false);
    }

    /// <summary>Stops following the session; the lines already shown stay until the next attach.</summary>
    public Task DetachAsync()
    {
        var attachment = _attachment;
        _attachment = null;
        attachment?.Subscription?.Dispose();
        if (attachment is not null) _ui.Post(() => IsAttached = _attachment is not null);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await DetachAsync().ConfigureAwait(false);

    private void Drain(Attachment attachment)
    {
        if (_attachment != attachment || !attachment.IsSeeded) return;
        while (attachment.Pending.TryDequeue(out var entry))
        {
            if (attachment.Seeded.Remove(entry)) continue;
            Append(entry);
        }
    }

    private void Append(LogEntry entry)
    {
        Lines.Add(new TerminalLine(entry.Timestamp, entry.Stream, AnsiEscape.Replace(entry.Text, string.Empty)));
        while (Lines.Count > MaxLines) Lines.RemoveAt(0);
    }

    private sealed class Attachment
    {
        public ConcurrentQueue<LogEntry> Pending { get; } = new();
        public HashSet<LogEntry> Seeded { get; } = new();
        public IDisposable? Subscription { get; set; }
        public bool IsSeeded { get; set; }
    }
}

/// <summary>One line of <see cref="TerminalPanelViewModel"/>.</summary>
public sealed record TerminalLine(DateTimeOffset Timestamp, LogStream Stream, string Text)
{
    public bool IsError => Stream == LogStream.StdErr;
    public bool IsSystem => Stream == LogStream.System;
    public string TimeText => Timestamp.ToLocalTime().ToString("HH:mm:ss");
}
