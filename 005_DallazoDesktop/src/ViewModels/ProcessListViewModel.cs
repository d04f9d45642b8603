/*
 * Keeps a list of process rows in sync with each batch of snapshots, ordered busiest first. Update
 * sorts the snapshots and drops rows whose pid is gone. It then walks the sorted list, moving
 * existing rows into place or inserting new ones, so the rows and their bindings are reused. Each
 * row copies its snapshot's fields and re-announces IsHelper whenever its Role changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Models;
using Dallazo.Core.Performance;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The processes of the attached session's tree, busiest first, refreshed from each sample.
/// Rows are kept per pid and updated in place, so the list does not rebuild every second.
/// </summary>
public sealed partial class ProcessListViewModel : ViewModelBase
{
    public ObservableCollection<ProcessRowViewModel> Items { get; } = new();

    [ObservableProperty] private int _count;

    public void Update(IReadOnlyList<ProcessSnapshot> processes)
    {
        // Working set and then pid break CPU ties, so processes with equal CPU keep a stable order
        // between samples.
        var ordered = processes
            .OrderByDescending(p => p.CpuPercent)
            .ThenByDescending(p => p.WorkingSetBytes)
            .ThenBy(p => p.Pid)
            .ToList();
        // Built before removals, so it still holds dropped rows, but their pids are absent from
        // ordered and are never looked up.
        var byPid = Items.ToDictionary(r => r.Pid);
        var alive = ordered.Select(p => p.Pid).ToHashSet();

        // Walks backwards so each RemoveAt shifts only indexes that have already been checked.
        for (var i = Items.Count - 1; i >= 0; i--)
        {
            if (!alive.Contains(Items[i].Pid)) Items.RemoveAt(i);
        }

        // After step i, Items[0..i] match ordered[0..i], so a reused row is found at i or later;
        // e.g. Items [A,B] with ordered [B,A]: at i=0, B is at 1 and moves to 0, then A is already
        // at 1.
        for (var i = 0; i < ordered.Count; i++)
        {
            var snapshot = ordered[i];
            if (byPid.TryGetValue(snapshot.Pid, out var row))
            {
                row.Update(snapshot);
                var at = Items.IndexOf(row);
                if (at != i) Items.Move(at, i);
            }
            else
            {
                Items.Insert(i, new ProcessRowViewModel(snapshot));
            }
        }

        Count = ordered.Count;
    }
}

/// <summary>One process of <see cref="ProcessListViewModel"/>.</summary>
public sealed partial class ProcessRowViewModel : ObservableObject
{
    public ProcessRowViewModel(ProcessSnapshot snapshot)
    {
        Pid = snapshot.Pid;
        Update(snapshot);
    }

    public int Pid { get; }

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private int _parentPid;
    [ObservableProperty] private double _cpuPercent;
    [ObservableProperty] private long _workingSetBytes;
    [ObservableProperty] private int _threadCount;
    [ObservableProperty] private ProcessRole _role;

    public bool IsHelper => Role == ProcessRole.Helper;

    internal void Update(ProcessSnapshot snapshot)
    {
        Name = snapshot.Name;
        ParentPid = snapshot.ParentPid;
        // Rounded to one decimal, so a move from 12.34 to 12.31 stays 12.3 and raises no change.
        CpuPercent = Math.Round(snapshot.CpuPercent, 1);
        WorkingSetBytes = snapshot.WorkingSetBytes;
        ThreadCount = snapshot.ThreadCount;
        Role = snapshot.Role;
    }

    /// <summary>
    /// IsHelper is computed from Role, so bindings only refresh if this change is raised by hand.
    /// </summary>
    partial void OnRoleChanged(ProcessRole value) => OnPropertyChanged(nameof(IsHelper));
}
