namespace Dallazo.Core.Processes;

/// <summary>
/// Environment edits shared by the platform launchers.
/// </summary>
public static class LaunchEnvironment
{
    /// <summary>
    /// Puts <paramref name="directories"/> in front of PATH, in list order, so a pinned runtime's
    /// folder wins over whatever PATH already holds. Null or empty entries are skipped; a null or
    /// empty list leaves the environment untouched.
    /// </summary>
    public static void PrependToPath(IDictionary<string, string?> environment, IReadOnlyList<string>? directories)
    {
        if (directories is null || directories.Count == 0) return;
        var parts = directories.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
        if (parts.Count == 0) return;

        // Windows keeps the variable as "Path"; its environment dictionary ignores case, so the
        // same key reaches it.
        if (environment.TryGetValue("PATH", out var current) && !string.IsNullOrEmpty(current))
            parts.Add(current);
        environment["PATH"] = string.Join(Path.PathSeparator, parts);
    }
}
