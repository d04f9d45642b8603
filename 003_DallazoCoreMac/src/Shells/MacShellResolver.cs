/*
 * Picks the shell executable and its start arguments on macOS by probing fixed install paths with
 * File.Exists and, for bash, the PATH directories. ResolveDefault prefers an existing $SHELL, then
 * zsh, then bash, each as a login shell, and finally a plain /bin/sh. Resolve maps every ShellKind
 * onto ResolveDefault, Pwsh or GitBash. Pwsh and GitBash throw ShellNotAvailableException when
 * nothing is found, while IsAvailable runs the same probes and returns a bool instead. A
 * GitBashOverride that points at an existing file is taken before any search for GitBash.
 */
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Shells;

[SupportedOSPlatform("macos")]
public sealed class MacShellResolver : IShellResolver
{
    // Ordered searches rather than a single fixed path — these three cover /bin, Intel
    // Homebrew, and Apple Silicon Homebrew.
    private static readonly string[] ZshCandidates =
    {
        "/bin/zsh",
        "/usr/local/bin/zsh",
        "/opt/homebrew/bin/zsh",
    };

    private static readonly string[] BashCandidates =
    {
        "/bin/bash",
        "/usr/local/bin/bash",
        "/opt/homebrew/bin/bash",
    };

    /// <summary>
    /// The first existing entry wins, so with pwsh in both /usr/local/bin and /opt/homebrew/bin,
    /// the /usr/local copy is used.
    /// </summary>
    private static readonly string[] PwshCandidates =
    {
        "/usr/local/bin/pwsh",
        "/opt/homebrew/bin/pwsh",
        "/usr/local/microsoft/powershell/7/pwsh",
    };

    private readonly ILogger<MacShellResolver> _logger;
    /// <summary>
    /// Lock taken by the GitBashOverride setter when it stores a new value.
    /// </summary>
    private readonly object _gate = new();

    private string? _gitBashOverride;

    public MacShellResolver(ILogger<MacShellResolver> logger)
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
                // Blank or whitespace input is stored as null, so assigning "  " clears the
                // override instead of keeping a path that can never exist.
                _gitBashOverride = string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
    }

    public ShellInfo ResolveDefault()
    {
        // $SHELL is set by launchd from the user's login record — durable, unlike reading a config
        // file off disk. It's what the terminal itself would use, so our scripts see the same env.
        var shell = Environment.GetEnvironmentVariable("SHELL");
        // If $SHELL names a shell that is no longer on disk, resolution falls through to the zsh
        // and bash searches.
        if (!string.IsNullOrWhiteSpace(shell) && File.Exists(shell))
        {
            return MakeLoginShell(ShellKind.Default, shell);
        }

        var zsh = FindFirstExisting(ZshCandidates);
        if (zsh is null)
        {
            var bash = FindFirstExisting(BashCandidates);
            if (bash is not null)
            {
                return MakeLoginShell(ShellKind.Default, bash);
            }

            // Last resort, returned without checking that /bin/sh exists, and built without -l so
            // it starts as a non-login shell.
            return MakePosixShell(ShellKind.Default, "/bin/sh");
        }

        return MakeLoginShell(ShellKind.Default, zsh);
    }

    public ShellInfo Resolve(ShellKind kind)
    {
        // Sh, Cmd and any unlisted kind have no macOS-specific handling and resolve to the user's
        // default shell.
        return kind switch
        {
            ShellKind.Default => ResolveDefault(),
            ShellKind.Sh => ResolveDefault(),
            ShellKind.Cmd => ResolveDefault(),
            ShellKind.PowerShell => Pwsh(),
            ShellKind.GitBash => GitBash(),
            _ => ResolveDefault(),
        };
    }

    /// <summary>
    /// Default and Cmd report true because ResolveDefault always returns a shell, ending at /bin/sh.
    /// </summary>
    public bool IsAvailable(ShellKind kind) => kind switch
    {
        ShellKind.PowerShell => FindFirstExisting(PwshCandidates) is not null,
        ShellKind.GitBash => TryFindBash() is not null,
        ShellKind.Sh => File.Exists("/bin/sh"),
        ShellKind.Default => true,
        ShellKind.Cmd => true, // system shell fallback
        _ => false,
    };

    private ShellInfo Pwsh()
    {
        var exe = FindFirstExisting(PwshCandidates)
            ?? throw new ShellNotAvailableException(
                ShellKind.PowerShell,
                "PowerShell (pwsh) is not installed. Install via `brew install --cask powershell` or pick another shell.");

        return new ShellInfo(
            ShellKind.PowerShell,
            exe,
            DefaultArguments: new[] { "-NoLogo", "-NoProfile" },
            CommandFlag: "-Command");
    }

    private ShellInfo GitBash()
    {
        // The override is rechecked on every call, so if its file is deleted, later calls fall
        // back to the bash search.
        if (!string.IsNullOrWhiteSpace(_gitBashOverride) && File.Exists(_gitBashOverride))
        {
            // Starts bash interactive (-i) and as a login shell (-l), and passes commands with
            // -lc, so rc files are sourced either way.
            return new ShellInfo(
                ShellKind.GitBash,
                _gitBashOverride,
                DefaultArguments: new[] { "-i", "-l" },
                CommandFlag: "-lc");
        }

        // TryFindBash checks the override again, and it has already been found missing at this
        // point, so only the candidate and PATH searches can succeed.
        var bash = TryFindBash()
            ?? throw new ShellNotAvailableException(
                ShellKind.GitBash,
                "bash was not found. macOS ships /bin/bash by default — check your PATH or pick another shell.");

        return new ShellInfo(
            ShellKind.GitBash,
            bash,
            DefaultArguments: new[] { "-i", "-l" },
            CommandFlag: "-lc");
    }

    private static ShellInfo MakePosixShell(ShellKind kind, string executable)
        => new(kind, executable, Array.Empty<string>(), "-c");

    private static ShellInfo MakeLoginShell(ShellKind kind, string executable)
        => new(kind, executable, new[] { "-l" }, "-c");

    private string? TryFindBash()
    {
        if (!string.IsNullOrWhiteSpace(_gitBashOverride) && File.Exists(_gitBashOverride))
        {
            return _gitBashOverride;
        }

        // Fixed candidates come before PATH, so /bin/bash is chosen even when a different bash
        // appears earlier on PATH.
        return FindFirstExisting(BashCandidates) ?? FindOnPath("bash");
    }

    private static string? FindFirstExisting(IEnumerable<string> candidates)
    {
        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static string? FindOnPath(string name)
    {
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathEnv))
        {
            return null;
        }

        // Empty segments are dropped, so "/usr/bin::/bin" yields only the two real directories,
        // searched in order.
        foreach (var dir in pathEnv.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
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
                // Ignore invalid PATH entries.
            }
        }

        return null;
    }
}
