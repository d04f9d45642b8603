/*
 * Maps requested shell kinds to concrete executables and argument conventions on Linux by probing
 * fixed install paths, the SHELL variable and PATH. Kinds with no Linux counterpart receive the
 * default shell. PowerShell is looked up only in fixed locations. The GitBash kind is served by
 * any bash, and a user-set override path is checked first. IsAvailable probes the same paths for
 * PowerShell and GitBash, but it reports false for unlisted kinds even though Resolve returns the
 * default shell for them.
 */
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Shells;

/// <summary>
/// Resolves shell executables on Linux. Default path consults $SHELL,
/// falling back to bash and then /bin/sh.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class LinuxShellResolver : IShellResolver
{
    /// <summary>
    /// Candidates are probed in order and the first existing file wins, so /bin/bash takes
    /// precedence over the others.
    /// </summary>
    private static readonly string[] BashCandidates = new[]
    {
        "/bin/bash",
        "/usr/bin/bash",
        "/usr/local/bin/bash"
    };

    /// <summary>
    /// Only these fixed paths are searched for pwsh, so a pwsh installed elsewhere on PATH is not
    /// found.
    /// </summary>
    private static readonly string[] PwshCandidates = new[]
    {
        "/usr/bin/pwsh",
        "/usr/local/bin/pwsh",
        "/opt/microsoft/powershell/7/pwsh"
    };

    private readonly ILogger<LinuxShellResolver> _logger;
    private readonly object _gate = new();
    /// <summary>
    /// Holds either null or a non-blank path, because the setter turns blank input into null. Both
    /// GitBash and TryFindBash consult it, and both ignore it if the file no longer exists.
    /// </summary>
    private string? _gitBashOverride;

    public LinuxShellResolver(ILogger<LinuxShellResolver> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string? GitBashOverride
    {
        get => _gitBashOverride;
        set
        {
            lock (_gate)
            {
                _gitBashOverride = string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
    }

    /// <summary>
    /// Default shell for Linux. Prefers $SHELL, then a known bash location, then /bin/sh.
    /// </summary>
    public ShellInfo ResolveDefault()
    {
        // SHELL is used only when it names an existing file. An unset or stale value falls through
        // to the bash candidates.
        var shellVar = Environment.GetEnvironmentVariable("SHELL");
        if (!string.IsNullOrWhiteSpace(shellVar) && File.Exists(shellVar))
        {
            // $SHELL is typically a login shell path; treat like a login shell.
            return MakeLoginShell(ShellKind.Default, shellVar);
        }

        var bash = FindFirstExisting(BashCandidates);
        if (bash is not null)
        {
            return MakeLoginShell(ShellKind.Default, bash);
        }

        // POSIX sh fallback, without the login flag.
        return MakePosixShell(ShellKind.Default, "/bin/sh");
    }

    /// <summary>
    /// Cmd, Wsl and any unlisted kind get the default shell, so Resolve does not throw for them.
    /// Only PowerShell and GitBash can throw ShellNotAvailableException.
    /// </summary>
    public ShellInfo Resolve(ShellKind kind)
    {
        return kind switch
        {
            ShellKind.Default => ResolveDefault(),
            ShellKind.Cmd => ResolveDefault(),
            ShellKind.Wsl => ResolveDefault(),
            ShellKind.PowerShell => Pwsh(),
            ShellKind.GitBash => GitBash(),
            _ => ResolveDefault()
        };
    }

    /// <summary>
    /// Wsl and Default report true unconditionally, which matches Resolve always producing a shell
    /// for them. Cmd depends on /bin/sh existing.
    /// </summary>
    public bool IsAvailable(ShellKind kind)
    {
        return kind switch
        {
            ShellKind.PowerShell => FindFirstExisting(PwshCandidates) is not null,
            ShellKind.GitBash => TryFindBash() is not null,
            ShellKind.Wsl => true,
            ShellKind.Cmd => File.Exists("/bin/sh"),
            ShellKind.Default => true,
            _ => false
        };
    }

    private ShellInfo Pwsh()
    {
        var exe = FindFirstExisting(PwshCandidates);
        if (exe is null)
        {
            throw new ShellNotAvailableException(
                ShellKind.PowerShell,
                "PowerShell (pwsh) is not installed. Install it via `apt install powershell` / your distro's package manager or pick another shell.");
        }

        // pwsh is started without its logo or profile and runs commands through -Command.
        return new ShellInfo(
            ShellKind.PowerShell,
            exe,
            DefaultArguments: new[] { "-NoLogo", "-NoProfile" },
            CommandFlag: "-Command");
    }

    /// <summary>
    /// A valid override is returned before any candidate search. Both branches produce an
    /// interactive login bash that runs commands with -lc.
    /// </summary>
    private ShellInfo GitBash()
    {
        if (!string.IsNullOrWhiteSpace(_gitBashOverride) && File.Exists(_gitBashOverride))
        {
            return new ShellInfo(
                ShellKind.GitBash,
                _gitBashOverride,
                DefaultArguments: new[] { "-i", "-l" },
                CommandFlag: "-lc");
        }

        var bash = TryFindBash();
        if (bash is null)
        {
            throw new ShellNotAvailableException(
                ShellKind.GitBash,
                "bash was not found on this machine. Install it via your distro's package manager or pick another shell.");
        }

        return new ShellInfo(
            ShellKind.GitBash,
            bash,
            DefaultArguments: new[] { "-i", "-l" },
            CommandFlag: "-lc");
    }

    /// <summary>
    /// Plain sh gets no default arguments, while login shells get -l. Both kinds run a command
    /// string with -c.
    /// </summary>
    private static ShellInfo MakePosixShell(ShellKind kind, string executable)
    {
        return new ShellInfo(kind, executable, DefaultArguments: Array.Empty<string>(), CommandFlag: "-c");
    }

    private static ShellInfo MakeLoginShell(ShellKind kind, string executable)
    {
        return new ShellInfo(kind, executable, DefaultArguments: new[] { "-l" }, CommandFlag: "-c");
    }

    /// <summary>
    /// The search order is the override, then the fixed bash candidates, then each PATH directory.
    /// </summary>
    private string? TryFindBash()
    {
        if (!string.IsNullOrWhiteSpace(_gitBashOverride) && File.Exists(_gitBashOverride))
        {
            return _gitBashOverride;
        }
        return FindFirstExisting(BashCandidates) ?? FindOnPath("bash");
    }

    private static string? FindFirstExisting(IEnumerable<string> candidates)
    {
        foreach (var path in candidates)
        {
            if (File.Exists(path))
            {
                return path;
            }
        }
        return null;
    }

    /// <summary>
    /// PATH is split on colons and empty entries are dropped. For example,
    /// "/usr/local/bin::/usr/bin" checks /usr/local/bin/bash and then /usr/bin/bash. Returns null
    /// when PATH is unset or empty, and an exception on one entry only skips that entry.
    /// </summary>
    private static string? FindOnPath(string name)
    {
        var pathVar = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVar))
        {
            return null;
        }
        foreach (var dir in pathVar.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // Ignore malformed PATH entries.
            }
        }
        return null;
    }
}
