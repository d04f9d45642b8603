using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Mac.Launching;

/// <summary>
/// Hands folders to the desktop with <c>open</c>: a code editor's command found on PATH or in the
/// Homebrew folders (else <c>open</c>, which shows the folder in Finder), Terminal
/// (<c>open -a Terminal</c>, or an AppleScript <c>do script</c> when a particular shell is asked
/// for), Finder, and <c>open -R</c> to select a file. Every method returns false when nothing
/// could be started.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacExternalLauncher : IExternalLauncher
{
    private const string Open = "/usr/bin/open";
    private static readonly string[] Editors = ["code", "cursor", "codium", "subl", "zed", "mate"];
    // Apps started from Finder get a PATH without the Homebrew folders.
    private static readonly string[] ExtraDirs = ["/opt/homebrew/bin", "/usr/local/bin"];

    private readonly ILogger<MacExternalLauncher> _logger;

    public MacExternalLauncher(ILogger<MacExternalLauncher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool IsEditorAvailable => Editors.Any(e => FindOnPath(e) is not null) || File.Exists(Open);

    public bool OpenInEditor(string directory)
    {
        if (!Directory.Exists(directory)) return false;
        var editor = Editors.Select(FindOnPath).FirstOrDefault(p => p is not null) ?? Open;
        return Start(editor, [directory], directory);
    }

    public bool OpenInTerminal(string directory, ShellInfo? shell = null)
    {
        if (!Directory.Exists(directory)) return false;
        if (shell is null || string.IsNullOrEmpty(shell.Executable))
        {
            // Terminal opens a window in the folder with the user's login shell.
            return Start(Open, ["-a", "Terminal", directory], null);
        }

        var command = "cd " + QuoteForShell(directory) + " && exec "
            + string.Join(' ', new[] { shell.Executable }.Concat(shell.DefaultArguments).Select(QuoteForShell));
        var script = "tell application \"Terminal\"\n"
            + "do script \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\n"
            + "activate\nend tell";
        return Start("/usr/bin/osascript", ["-e", script], null);
    }

    public bool RevealInFileExplorer(string directory)
        => Directory.Exists(directory) && Start(Open, [directory], null);

    public bool RevealFileInFileExplorer(string filePath)
        => File.Exists(filePath) && Start(Open, ["-R", Path.GetFullPath(filePath)], null);

    private bool Start(string fileName, IEnumerable<string> args, string? workingDirectory)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName) { UseShellExecute = false };
            if (workingDirectory is not null) psi.WorkingDirectory = workingDirectory;
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi);
            return process is not null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start {FileName}.", fileName);
            return false;
        }
    }

    private static string QuoteForShell(string s) => "'" + s.Replace("'", "'\\''") + "'";

    internal static string? FindOnPath(string name)
    {
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Concat(ExtraDirs);
        foreach (var dir in dirs)
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
