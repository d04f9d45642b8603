namespace Dallazo.Core.Cli.PathInstall;

/// <summary>
/// Per-OS defaults for shell + rc-file selection on the UNIX family
/// (Linux + macOS share a POSIX shebang + ELF/Mach-O binary, but
/// diverge in shell default + rc-file). Test seam: tests inject any
/// flavour via the record constructor.
/// </summary>
public sealed record UnixPlatformFlavor(string PrimaryShell, string RcFile)
{
    /// <summary>Default flavour for Linux — bash shell + bashrc.</summary>
    public static UnixPlatformFlavor Linux { get; } = new("bash", "~/.bashrc or ~/.profile");

    /// <summary>Default flavour for macOS — zsh shell + zshrc.</summary>
    public static UnixPlatformFlavor MacOS { get; } = new("zsh", "~/.zshrc");

    /// <summary>
    /// Returns the shell rc file the user should edit to make the
    /// install dir + aliases reachable from any shell.
    /// </summary>
    public string SuggestedRcFile() => RcFile;
}
