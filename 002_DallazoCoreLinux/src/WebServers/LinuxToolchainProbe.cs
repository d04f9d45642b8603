using System.Globalization;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Linux.Interop;
using Dallazo.Core.WebServers;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.WebServers;

/// <summary>
/// Finds PHP, Apache, Nginx and the developer tools on PATH (plus the sbin folders, where
/// distros put the web servers) and asks each for its version. The database status comes from a
/// running <c>mysqld</c> / <c>mariadbd</c> in /proc.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxToolchainProbe : UnixToolchainProbe
{
    public LinuxToolchainProbe(ILogger<LinuxToolchainProbe> logger, ISystemClock clock)
        : base(logger, clock, ["/usr/sbin", "/sbin", "/usr/local/sbin"], ["apache2", "httpd"])
    {
    }

    protected override IEnumerable<(int Pid, string? Name)> RunningProcesses()
    {
        foreach (var dir in Directory.EnumerateDirectories(ProcFs.ProcRoot))
        {
            if (int.TryParse(Path.GetFileName(dir), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                yield return (pid, ProcFs.TryReadComm(pid));
        }
    }
}
