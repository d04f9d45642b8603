using System.Collections.Generic;

namespace Dallazo.Core.Models;

/// <summary>A single commit, as `git log` reports it.</summary>
public sealed record GitCommit(
    string Sha,
    string ShortSha,
    string Author,
    System.DateTimeOffset Date,
    string Subject);

/// <summary>
/// The state of a process's repository right now — the branch/dirty/upstream summary
/// plus the last commits, matching what a Git CLI's status and log report.
/// </summary>
public sealed record GitStatus(
    string CurrentBranch,
    bool IsDetachedHead,
    bool HasStagedChanges,
    bool HasUnstagedChanges,
    bool HasUntrackedFiles,
    string? UpstreamRef,
    int CommitsAhead,
    int CommitsBehind,
    System.DateTimeOffset? LastFetchedAt,
    IReadOnlyList<GitCommit> RecentCommits)
{
    /// <summary>True when there are staged, unstaged, or untracked changes.</summary>
    public bool IsDirty => HasStagedChanges || HasUnstagedChanges || HasUntrackedFiles;

    /// <summary>True when the upstream branch has commits this checkout is behind.</summary>
    public bool HasUpstreamUpdates => UpstreamRef is not null && CommitsBehind > 0;
}
