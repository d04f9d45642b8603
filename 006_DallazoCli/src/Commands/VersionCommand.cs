/*
 * Prints "dallazo" and the assembly version, or 0.0.0 when the assembly has none.
 */
namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo --version</c> / <c>-v</c>.
/// </summary>
internal static class VersionCommand
{
    public static void Print()
    {
        string version = typeof(VersionCommand).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        CliConsole.Out($"dallazo {version}");
    }
}
