namespace Dallazo.Cli;

/// <summary>
/// Tiny ANSI color helper. Applies SGR codes only when the target
/// stream is attached to a real terminal and no opt-out signal is set.
///
/// Why split stdout/stderr? The CLI can redirect either independently;
/// `dallazo.exe ping | Out-String` should still color the status line on
/// stderr without polluting stdout with escape bytes, and vice versa.
///
/// Honors the de-facto `NO_COLOR` convention (https://no-color.org) so
/// users with screen readers or in CI see clean output without having
/// to do anything special.
/// </summary>
internal static class AnsiColors
{
    /// <summary>
    /// Every colour string is raw SGR bytes and must be paired with Reset. Use them through Stdout
    /// or Stderr so redirected or NO_COLOR output stays escape-free.
    /// </summary>
    public const string Reset = "\x1b[0m";
    public const string Bold = "\x1b[1m";
    public const string Dim = "\x1b[2m";
    public const string Red = "\x1b[31m";
    public const string Green = "\x1b[32m";
    public const string Yellow = "\x1b[33m";
    public const string Blue = "\x1b[34m";
    public const string Magenta = "\x1b[35m";
    public const string Cyan = "\x1b[36m";
    public const string Gray = "\x1b[90m";

    /// <summary>
    /// Computed once at type initialisation, so redirecting the stream or changing NO_COLOR later
    /// in the process has no effect.
    /// </summary>
    public static bool StdoutEnabled { get; } =
        ComputeEnabled(Console.IsOutputRedirected);

    public static bool StderrEnabled { get; } =
        ComputeEnabled(Console.IsErrorRedirected);

    private static bool ComputeEnabled(bool redirected)
    {
        // The redirect check runs first, so a piped stream stays plain even when NO_COLOR is
        // unset.
        if (redirected) return false;

        // NO_COLOR per https://no-color.org — any non-empty value disables.
        // Honored regardless of platform; cheap and respectful of the
        // user’s broader terminal preferences.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR")))
            return false;

        return true;
    }

    /// <summary>
    /// Reset is appended so the colour cannot bleed into whatever is written next on the same line.
    /// </summary>
    public static string Stdout(string text, string code) =>
        StdoutEnabled ? code + text + Reset : text;

    public static string Stderr(string text, string code) =>
        StderrEnabled ? code + text + Reset : text;
}
