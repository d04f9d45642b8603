/*
 * Holds the whole help screen as one CRLF-joined constant and prints it line by line, choosing an
 * ANSI style from each line's position and indentation alone. Print walks the lines once and keeps
 * a single flag recording whether the most recent section header was COMMANDS; that flag is the
 * only state carried from one line to the next. Every line goes out through CliConsole.Out, and
 * styled lines are first wrapped by AnsiColors.Stdout with the escape prefix for their role.
 * Because styling follows indentation, edits to the text must keep the four-space and eight-space
 * layout for the colors to land correctly.
 */
namespace Dallazo.Cli.Commands;

/// <summary>
/// <c>dallazo help</c> / <c>--help</c> / <c>-h</c>.
/// </summary>
internal static class HelpCommand
{
    // The title line is bold, section headers bold+cyan, and command names
    // in the COMMANDS section bold+green; other body lines are printed as
    // they are.
    private const string HelpText =
        "dallazo — command-line companion for the Dallazo desktop monitor.\r\n" +
        "\r\n" +
        "USAGE\r\n" +
        "    dallazo <command> [options]\r\n" +
        "\r\n" +
        "COMMANDS\r\n" +
        "    start | -s [\"COMMAND\"] [--name NAME] [--json]\r\n" +
        "                            [--attach | --no-attach]\r\n" +
        "        Launch the project rooted at the current directory. The launch\r\n" +
        "        command may be passed positionally (e.g. dallazo start \"npm run dev\")\r\n" +
        "        or via --cmd. If a project is already registered for this directory\r\n" +
        "        the saved command is used; passing a new one updates it. If no\r\n" +
        "        project exists, one is auto-registered with the directory's leaf\r\n" +
        "        name (overridable with --name) and the inspector's suggested command.\r\n" +
        "\r\n" +
        "        Output is mirrored back to this terminal until the project exits.\r\n" +
        "        Pressing Ctrl+C (or closing the terminal) stops the project — the\r\n" +
        "        terminal you launched it from owns the lifecycle. If you attached\r\n" +
        "        from a second terminal to a project that was already running, your\r\n" +
        "        Ctrl+C only detaches and the project keeps running.\r\n" +
        "\r\n" +
        "        Already-running behavior: when the project is already live\r\n" +
        "        (launched from the app or another terminal), the CLI warns and —\r\n" +
        "        by default — prompts \"Tail output? [Y/n]\". Enter / Y attaches and\r\n" +
        "        tails the existing output; n cancels and exits 0 without touching\r\n" +
        "        the session. Override the prompt with --attach (always tail) or\r\n" +
        "        --no-attach (always exit). In --json mode the bridge emits an\r\n" +
        "        \"already_running\" event instead and continues to stream events;\r\n" +
        "        agents decide what to do (keep reading or close the pipe). Shells\r\n" +
        "        opened via `dallazo shell` aren't attachable — the start handler\r\n" +
        "        refuses with a clear error and points the user at `dallazo stop`.\r\n" +
        "\r\n" +
        "    list, ls [--json]\r\n" +
        "        Print every registered project. Running projects are marked.\r\n" +
        "\r\n" +
        "    status <project-ref> [--json]\r\n" +
        "        Live + last-session state for one project. When the project is\r\n" +
        "        running: current session id, uptime, git branch, and the latest\r\n" +
        "        1 Hz resource sample (CPU / memory / disk / net). When idle: the\r\n" +
        "        most recent persisted session with its outcome, duration, exit\r\n" +
        "        code, and aggregate stats. The single-shot query agents reach\r\n" +
        "        for when they want to ask \"what's this project doing right now?\"\r\n" +
        "        without subscribing to a full sample stream.\r\n" +
        "\r\n" +
        "    history <project-ref> [--limit N] [--json]\r\n" +
        "        Recent sessions for one project, newest first. Default --limit\r\n" +
        "        is 10; server clamps to [1, 1000]. Each row carries an outcome\r\n" +
        "        (running | success | failed | stopped | orphaned), duration,\r\n" +
        "        git branch, and aggregate metrics. In JSON mode, rows stream\r\n" +
        "        one per line — agents can pipeline + short-circuit\r\n" +
        "        (e.g. \"jq -c 'select(.outcome == \\\"failed\\\")' | head -3\").\r\n" +
        "\r\n" +
        "    diff <session-a> <session-b> [--json]\r\n" +
        "        Per-metric comparison between two sessions — like `git diff`\r\n" +
        "        but for resource use. Session refs are full GUIDs or unique\r\n" +
        "        8+ character ID prefixes (matching what `dallazo history`\r\n" +
        "        emits). Metrics stream in a stable order so two consecutive\r\n" +
        "        diffs produce identical event sequences (agents can diff the\r\n" +
        "        diffs). Each row carries `a`, `b`, `delta`, `delta_percent`,\r\n" +
        "        and a `direction` field (up | down | unchanged | missing).\r\n" +
        "\r\n" +
        "    exec <project-ref> \"<command>\" [--json]\r\n" +
        "        One-shot run of <command> against an already-registered project,\r\n" +
        "        with full monitoring (resource curve, anomalies, exit code). The\r\n" +
        "        agent equivalent of `dallazo start` but with two key differences:\r\n" +
        "          1. Refuses if the project is already running. Single-instance\r\n" +
        "             discipline — no duplicate launches, no conflict with a\r\n" +
        "             dev server the user may have running in the GUI. Exit 1\r\n" +
        "             with a clear \"stop it first\" message.\r\n" +
        "          2. Saves <command> as the project's launch command — same\r\n" +
        "             behavior as `dallazo start <ref> \"<cmd>\"` with an explicit\r\n" +
        "             command. Agent intent is honored.\r\n" +
        "\r\n" +
        "        JSON event sequence (--json) is identical to `dallazo start --json`:\r\n" +
        "        session_started → log_line* → session_exited. Ctrl+C stops the\r\n" +
        "        session.\r\n" +
        "\r\n" +
        "    shell <project-ref>\r\n" +
        "        Open a pty-attached interactive shell inside the project's\r\n" +
        "        directory. The local terminal switches to raw mode so arrow\r\n" +
        "        keys, tab completion, Ctrl+C, and full-screen TUIs (vim, htop,\r\n" +
        "        less) work exactly like a local shell. The shell binary used\r\n" +
        "        is the project's configured shell (zsh on Mac, bash on Linux,\r\n" +
        "        pwsh on Windows by default), invoked with that shell's normal\r\n" +
        "        login flags.\r\n" +
        "\r\n" +
        "        Refuses if the project is already running (monitored session\r\n" +
        "        OR an existing shell). One session per project at a time.\r\n" +
        "        Exit with `exit` or Ctrl+D; the local terminal restores to\r\n" +
        "        normal mode automatically.\r\n" +
        "\r\n" +
        "        No --json mode — shell is interactive by definition. For\r\n" +
        "        scripted command execution, use `dallazo exec`.\r\n" +
        "\r\n" +
        "    overlay [show|hide|toggle|status]\r\n" +
        "        Control the gaming-style Global Monitoring overlay (the\r\n" +
        "        top-left system-wide OSD: CPU/GPU/VRAM/RAM + temps). No\r\n" +
        "        argument toggles it. Spawns the desktop if it isn't running.\r\n" +
        "\r\n" +
        "    verify <project-ref> [--session <id>] [--check ...] [--max-* ...] [--json]\r\n" +
        "        CI verdict for one session against a set of checks. Exits\r\n" +
        "        with `0 = pass`, `1 = fail`, `2 = inconclusive` — pipeline\r\n" +
        "        like `eslint --max-warnings 0`. Without --session, targets\r\n" +
        "        the project's latest persisted session.\r\n" +
        "\r\n" +
        "        Available checks (all conjunctive; specify one or more):\r\n" +
        "            --check exit-code        Session exited with code 0.\r\n" +
        "            --check no-anomalies     Zero Warning+ anomalies in session.\r\n" +
        "            --check regression       Project health verdict isn't Regression.\r\n" +
        "                                     (Only applies to the latest session.)\r\n" +
        "            --max-memory <size>      Peak memory under threshold.\r\n" +
        "                                     Accepts: 512MB, 1.5GB, 1024K, 2048.\r\n" +
        "            --max-cpu <percent>      Peak CPU under threshold.\r\n" +
        "                                     Accepts: 80, 80%, 12.5.\r\n" +
        "            --max-duration <dur>     Total duration under threshold.\r\n" +
        "                                     Accepts: 30s, 5m, 1h, 1500ms, 1500.\r\n" +
        "\r\n" +
        "        Example (typical CI shape):\r\n" +
        "            dallazo start \"npm run build\" --json > build.log\r\n" +
        "            dallazo verify myproj --check exit-code --check no-anomalies \\\\\r\n" +
        "                --max-memory 512MB --max-duration 5m\r\n" +
        "\r\n" +
        "    stop <project-ref>\r\n" +
        "        Stop the live session of <project-ref>. The project itself stays\r\n" +
        "        registered.\r\n" +
        "\r\n" +
        "    delete, rm <project-ref>\r\n" +
        "        Remove a project. Running sessions are stopped first.\r\n" +
        "\r\n" +
        "    ping [--json]\r\n" +
        "        Liveness probe — succeeds when a Dallazo desktop instance is\r\n" +
        "        listening on the per-user IPC pipe.\r\n" +
        "\r\n" +
        "    help, --help, -h\r\n" +
        "        Show this message.\r\n" +
        "\r\n" +
        "    --version, -v\r\n" +
        "        Print the CLI version.\r\n" +
        "\r\n" +
        "PROJECT-REF\r\n" +
        "    Full Guid, exact name, unique id-prefix, or case-insensitive name.\r\n" +
        "\r\n" +
        "JSON OUTPUT (--json)\r\n" +
        "    Pass --json to switch a command from human-readable output to\r\n" +
        "    newline-delimited JSON (NDJSON) on stdout. Each line is one\r\n" +
        "    structured event with an \"event\" discriminator, a schema_version\r\n" +
        "    field for forward-compatibility, and a UTC timestamp. Designed for\r\n" +
        "    agent / CI consumption — pipe through jq or any stream parser.\r\n" +
        "\r\n" +
        "    Example:\r\n" +
        "        dallazo list --json | jq -r 'select(.is_running) | .name'\r\n" +
        "        dallazo start \"npm test\" --json | jq -c 'select(.event == \"anomaly\")'\r\n" +
        "\r\n" +
        "    Pre-stream errors (e.g. desktop not running) still print to stderr\r\n" +
        "    as plain text and the process exits non-zero — the JSON contract\r\n" +
        "    only covers events emitted AFTER a successful command start.\r\n" +
        "\r\n" +
        "ENVIRONMENT\r\n" +
        "    The CLI talks to the desktop over a per-user named pipe (Unix domain\r\n" +
        "    socket on Linux/macOS). If the desktop isn't running, `dallazo start`\r\n" +
        "    will spawn it in tray mode and wait for the pipe to appear.";

    /// <summary>
    /// Classifies each line with a first-match chain: title, section header, command signature
    /// inside COMMANDS, otherwise plain. The order matters, since the title is also unindented and
    /// would otherwise be styled as a header. It writes one CliConsole.Out call per line, blank
    /// lines included, so the printed layout mirrors the constant line for line.
    /// </summary>
    public static void Print()
    {
        // Starts false because USAGE, not COMMANDS, is the first header; blank lines never change
        // it, so it stays set across the empty lines between command entries until the next header
        // arrives.
        bool inCommands = false;
        // Splitting on '\n' after turning CRLF into LF leaves no trailing carriage return on any
        // line, so the indentation checks and the printed text see the bare line; the text ends
        // without a line break, so no empty final element is produced.
        string[] lines = HelpText.Replace("\r\n", "\n").Split('\n');
        // An index loop rather than foreach because the title line is identified by its position,
        // not by its content.
        for (int index = 0; index < lines.Length; index++)
        {
            // Each line is used exactly as it stands for both the checks and the output; nothing
            // is trimmed, because the leading spaces carry the classification.
            string rawLine = lines[index];
            // Index 0 is the title line; it is tested first because it has no leading space and
            // would otherwise be colored cyan like a section header.
            if (index == 0)
            {
                CliConsole.Out(AnsiColors.Stdout(rawLine, "\u001B[1m"));
            }
            else if (rawLine.Length > 0 && rawLine[0] != ' ')
            {
                // Any unindented, non-empty line counts as a section header and recomputes the
                // flag with an ordinal, case-sensitive match, so reaching PROJECT-REF, JSON OUTPUT
                // or ENVIRONMENT turns it back off and their indented lines print plain.
                inCommands = rawLine.StartsWith("COMMANDS", StringComparison.Ordinal);
                // Bold followed by cyan; both SGR codes are passed together as one prefix string.
                CliConsole.Out(AnsiColors.Stdout(rawLine, "\u001B[1m\u001B[36m"));
            }
            else if (inCommands && rawLine.StartsWith("    ", StringComparison.Ordinal) && rawLine.Length > 4 && rawLine[4] != ' ')
            {
                // Reached only for lines inside COMMANDS that begin with exactly four spaces and
                // then a non-space, which is the signature line of each entry. For example "
                // start | -s [...]" has 's' at index 4 and turns green, and "    --version, -v"
                // counts too because '-' is not a space, while the continuation "
                // [--attach | --no-attach]" and the eight-space description lines have a space at
                // index 4 and stay plain. The length check before indexing keeps a line of exactly
                // four spaces from reading past its end.
                CliConsole.Out(AnsiColors.Stdout(rawLine, "\u001B[1m\u001B[32m"));
            }
            else
            {
                // Everything else prints unstyled: blank lines, indented description and
                // continuation lines, and every indented line outside COMMANDS, such as "
                // dallazo <command> [options]" under USAGE, which the cleared flag keeps from
                // turning green.
                CliConsole.Out(rawLine);
            }
        }
    }
}
