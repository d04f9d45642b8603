using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Windows.Shells;

/// <summary>
/// Resolves shell executables on Windows. The default is PowerShell 7 (pwsh) when installed, else
/// Command Prompt; PowerShell falls back to the Windows PowerShell that Windows ships; Git Bash is
/// the override or Git for Windows' bash.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsShellResolver : IShellResolver
{
    private readonly object _gate = new();
    private string? _gitBashOverride;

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

    public ShellInfo ResolveDefault() =>
        FindPwsh() is { } pwsh ? PowerShell(ShellKind.Default, pwsh) : Cmd(ShellKind.Default);

    /// <summary>ConPty, Wsl and Sh have no shell of their own here and map to the default.</summary>
    public ShellInfo Resolve(ShellKind kind) => kind switch
    {
        ShellKind.Cmd => Cmd(ShellKind.Cmd),
        ShellKind.PowerShell => PowerShell(ShellKind.PowerShell,
            FindPwsh() ?? Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")),
        ShellKind.GitBash => GitBash(),
        _ => ResolveDefault(),
    };

    public bool IsAvailable(ShellKind kind) => kind switch
    {
        ShellKind.GitBash => TryFindBash() is not null,
        ShellKind.Default or ShellKind.ConPty or ShellKind.Cmd or ShellKind.PowerShell => true,
        _ => false,
    };

    /// <summary>COMSPEC when it names an existing file, else cmd.exe from the system folder.</summary>
    internal static string CmdPath() =>
        Environment.GetEnvironmentVariable("COMSPEC") is { Length: > 0 } comspec && File.Exists(comspec)
            ? comspec
            : Path.Combine(Environment.SystemDirectory, "cmd.exe");

    private static ShellInfo Cmd(ShellKind kind) => new(kind, CmdPath(), Array.Empty<string>(), "/c");

    private static ShellInfo PowerShell(ShellKind kind, string executable) =>
        new(kind, executable, new[] { "-NoLogo", "-NoProfile" }, "-Command");

    private ShellInfo GitBash()
    {
        var bash = TryFindBash()
            ?? throw new ShellNotAvailableException(
                ShellKind.GitBash,
                "Git Bash was not found. Install Git for Windows or set its bash.exe in the settings.");
        return new ShellInfo(ShellKind.GitBash, bash, new[] { "-i", "-l" }, "-lc");
    }

    private static string? FindPwsh()
    {
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell", "7", "pwsh.exe");
        return File.Exists(installed) ? installed : FindOnPath("pwsh.exe");
    }

    /// <summary>
    /// Git for Windows' machine-wide and per-user folders; PATH is not searched, since the bash.exe
    /// in the system folder is WSL's.
    /// </summary>
    private string? TryFindBash()
    {
        if (!string.IsNullOrWhiteSpace(_gitBashOverride) && File.Exists(_gitBashOverride))
        {
            return _gitBashOverride;
        }
        return new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "bin", "bash.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Git", "bin", "bash.exe"),
        }.FirstOrDefault(File.Exists);
    }

    internal static string? FindOnPath(string name)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            catch
            {
                // Ignore malformed PATH entries.
            }
        }
        return null;
    }
}
