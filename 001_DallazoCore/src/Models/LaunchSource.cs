/*
 * Launch origins; Gui is zero and so the default.
 */
namespace Dallazo.Core.Models;

public enum LaunchSource
{
    Gui,
    Cli,
    CliShell,
}
