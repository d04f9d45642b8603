namespace Dallazo.Core.Performance;

/// <summary>
/// Decides which processes of a session's tree count toward its totals. Terminal hosts never do;
/// a shell counts only while it runs no child, because a shell with children is just the wrapper
/// that started the app.
/// </summary>
public static class ProcessRoleClassifier
{
    private static readonly HashSet<string> TerminalHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "conhost", "openconsole",
    };

    private static readonly HashSet<string> Shells = new(StringComparer.OrdinalIgnoreCase)
    {
        "sh", "bash", "zsh", "dash", "fish", "cmd", "powershell", "pwsh",
    };

    /// <summary>
    /// <paramref name="processName"/> may be a bare name ("bash", "conhost") or a command line
    /// ("/bin/bash -c npm run dev"); only its first word's file name, without extension, is used.
    /// </summary>
    public static ProcessRole Classify(string processName, bool hasChildren)
    {
        var first = processName.Trim().Split(' ', 2)[0];
        var name = Path.GetFileNameWithoutExtension(first.Replace('\\', '/').Split('/')[^1]);
        if (TerminalHosts.Contains(name)) return ProcessRole.Helper;
        if (hasChildren && Shells.Contains(name)) return ProcessRole.Helper;
        return ProcessRole.CoreApp;
    }

    /// <summary>
    /// The pids that are the parent of another pid in <paramref name="parentByPid"/> (pid → parent
    /// pid). A pid listed as its own parent is not counted.
    /// </summary>
    public static IReadOnlySet<int> PidsWithChildren(IReadOnlyDictionary<int, int> parentByPid)
    {
        var parents = new HashSet<int>();
        foreach (var (pid, parent) in parentByPid)
        {
            if (parent != pid && parentByPid.ContainsKey(parent)) parents.Add(parent);
        }
        return parents;
    }
}
