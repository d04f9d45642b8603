using System.IO;

namespace Dallazo.Core.Cli;

/// <summary>
/// Where the <c>dallazo</c> CLI and the desktop binary live. Both build into one folder, so each
/// finds the other next to its own assembly (<see cref="AppContext.BaseDirectory"/>).
/// </summary>
public static class CliBinaryPath
{
    private const string CliName = "dallazo";
    private const string DesktopName = "DallazoMonitor";

    /// <summary>The CLI binary in the shared install folder.</summary>
    public static string ExpectedBinaryPath() =>
        Path.Combine(AppContext.BaseDirectory, CliName + ExecutableSuffix);

    /// <summary>The desktop binary in the shared install folder.</summary>
    public static string ExpectedDesktopBinaryPath() =>
        Path.Combine(AppContext.BaseDirectory, DesktopName + ExecutableSuffix);

    /// <summary>
    /// The first <c>dallazo</c> found on PATH, in PATH order (what a shell would run), or null.
    /// </summary>
    public static string? ResolveOnPath()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, CliName + ExecutableSuffix);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static string ExecutableSuffix => OperatingSystem.IsWindows() ? ".exe" : string.Empty;
}
