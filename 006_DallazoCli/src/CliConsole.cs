namespace Dallazo.Cli;

/// <summary>
/// Consistent terminal output. Status / progress / diagnostic text goes
/// to stderr with the `dallazo:` prefix; user-requested data (status
/// payloads, history) goes to stdout as plain text. That separation lets
/// scripts pipe `dallazo history` into another tool without polluting the
/// pipe with "dallazo: listing sessions…" noise.
///
/// Status messages get a colored `dallazo:` prefix when stderr is a real
/// terminal — green for success, yellow for warn, red for error, cyan
/// for informational. When the user redirects stderr (scripts, CI, NO_COLOR),
/// the prefix stays as plain text so log parsers see a stable token.
/// </summary>
internal static class CliConsole
{
    private const string Prefix = "dallazo:";

    /// <summary>
    /// Status and Warn colour only the prefix. Success and Error colour the message as well.
    /// </summary>
    public static void Status(string message) =>
        Console.Error.WriteLine(AnsiColors.Stderr(Prefix, AnsiColors.Cyan) + " " + message);

    /// <summary>
    /// With stderr redirected, both calls return their text unchanged, so the line reads "dallazo:
    /// message".
    /// </summary>
    public static void Success(string message) =>
        Console.Error.WriteLine(AnsiColors.Stderr(Prefix, AnsiColors.Green) + " " +
                        AnsiColors.Stderr(message, AnsiColors.Green));

    public static void Warn(string message) =>
        Console.Error.WriteLine(AnsiColors.Stderr(Prefix, AnsiColors.Yellow) + " " + message);

    public static void Error(string message) =>
        Console.Error.WriteLine(AnsiColors.Stderr(Prefix, AnsiColors.Red) + " " +
                        AnsiColors.Stderr(message, AnsiColors.Red));

    public static void Out(string message) =>
        Console.Out.WriteLine(message);

    /// <summary>
    /// This writes exactly like Out. Keep passthrough lines here so their callers stay apart from
    /// formatted data output.
    /// </summary>
    public static void RawStdOut(string line) =>
        Console.Out.WriteLine(line);

    public static void RawStdErr(string line) =>
        Console.Error.WriteLine(line);
}
