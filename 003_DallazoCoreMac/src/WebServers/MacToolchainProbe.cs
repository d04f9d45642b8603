using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Mac.Interop;
using Dallazo.Core.WebServers;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.WebServers;

/// <summary>
/// Finds PHP, Apache, Nginx and the developer tools on PATH plus the Homebrew and MAMP folders
/// (an app started from Finder gets a PATH without them) and /usr/sbin, where macOS keeps its own
/// httpd, and asks each for its version. The database status comes from a running
/// <c>mysqld</c> / <c>mariadbd</c> found through libproc.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacToolchainProbe : UnixToolchainProbe
{
    private static readonly string[] ExtraDirs =
    [
        "/opt/homebrew/bin", "/opt/homebrew/sbin", "/usr/local/bin", "/usr/local/sbin",
        "/Applications/MAMP/bin/apache2/bin", "/usr/sbin",
    ];

    public MacToolchainProbe(ILogger<MacToolchainProbe> logger, ISystemClock clock)
        : base(logger, clock, ExtraDirs, ["httpd"])
    {
    }

    protected override IEnumerable<(int Pid, string? Name)> RunningProcesses() =>
        LibProc.ListPids(LibProc.PROC_ALL_PIDS, 0).Select(pid => (pid, LibProc.TryGetNameAndThreads(pid).Name));
}
