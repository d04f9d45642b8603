/*
 * Shell choices, with Default at zero as the unset value.
 */
namespace Dallazo.Core.Models;

public enum ShellKind
{
    Default,
    Cmd,
    ConPty,
    GitBash,
    PowerShell,
    Wsl,
    Sh,
}
