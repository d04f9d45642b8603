using System.Text.RegularExpressions;

namespace Dallazo.Pro.Detection;

// Detects a stack/dev-server "I'm listening and usable" line in captured stdout or stderr
// (case-insensitive, ANSI CSI escapes stripped before matching). Used by LaunchSegmenter
// as an additional readiness signal alongside settle and port-bind.
internal static class LaunchReadyMarkers
{
    private const char Esc = '\u001b';

    /// <summary>
    /// Matched as case-insensitive substrings, so short generic entries like "listening on" also
    /// cover longer ones; order does not matter.
    /// </summary>
    private static readonly string[] Markers =
    {
        "ready in",
        "ready started server",
        "compiled successfully",
        "Compiled client and server successfully",
        "webpack compiled",
        "Started Server on",
        "Local:   http",            // three-space pad as in 'Local:   http://localhost:5173/'
        "Local: http",              // single-space pad variant
        "on your network",
        "You can now view",
        "now listening on",
        "listening on",
        "listening at",
        "server listening",
        "http server listening",
        "app listening",
        "server is running",        // e.g. 'Server is running on http://localhost:3000'
        "server running at",
        "server started",
        "Nest application successfully started",
        "Application is running on",
        "now listening on:",
        "running on http",
        "running at http",
        "Uvicorn running on",
        "Application startup complete",
        "Starting development server at",
        "Watching for file changes",
        "Started Application in",
        "Tomcat started on port",
        "Netty started on port",
        "Listening on TCP",
        "use Ctrl-C to stop",
        "accepting connections",
        "Development server is running",
        "Dev server running",
        "Ready - started"
    };

    /// <summary>
    /// Strips colour and cursor sequences that dev servers insert mid-line, which would otherwise
    /// split marker text.
    /// </summary>
    private static readonly Regex AnsiCsi = new(@"\x1B\[[0-9;?]*[ -/]*[@-~]", RegexOptions.Compiled);

    public static bool IsReadinessMarker(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        // The regex runs only when an escape character is present, keeping plain lines cheap.
        var clean = line.IndexOf(Esc) >= 0 ? AnsiCsi.Replace(line, string.Empty) : line;
        foreach (var m in Markers)
        {
            if (clean.Contains(m, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
