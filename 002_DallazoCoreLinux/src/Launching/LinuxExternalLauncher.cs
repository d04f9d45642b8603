/*
 * Opens a folder, or a file's folder, in desktop programs by launching them as child processes.
 * Each public method checks that the target exists, finds a program by scanning PATH through
 * FindOnPath, and passes it to Start. Start builds the argument list without a shell and reports
 * whether a process came up. Launch failures are logged rather than thrown, and no state is kept
 * between calls.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Linux.Launching;

/// <summary>
/// Hands folders to the desktop: a code editor found on PATH (else <c>xdg-open</c>), the first
/// terminal emulator found running the given shell (bash by default), and <c>xdg-open</c> for the
/// file manager. Every method returns false when nothing could be started.
/// </summary>
[SupportedOSPlatform("linux")]
public sealed class LinuxExternalLauncher : IExternalLauncher
{
    /// <summary>
    /// Code editors in order of preference. The first one found on PATH is launched with the folder
    /// as its only argument.
    /// </summary>
    private static readonly string[] Editors = ["code", "codium", "subl", "gedit", "kate"];

    /// <summary>Terminal emulators in order of preference, with the flag that precedes the command.</summary>
    private static readonly (string Name, string? CommandFlag)[] Terminals =
    [
        ("x-terminal-emulator", "-e"),
        ("gnome-terminal", "--"),
        ("konsole", "-e"),
        ("xfce4-terminal", "-x"),
        ("alacritty", "-e"),
        ("kitty", null),
        ("xterm", "-e"),
    ];

    private readonly ILogger<LinuxExternalLauncher> _logger;

    public LinuxExternalLauncher(ILogger<LinuxExternalLauncher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Checks the same candidates that OpenInEditor tries, so true means a program will be found,
    /// though starting it can still fail.
    /// </summary>
    public bool IsEditorAvailable => Editors.Any(e => FindOnPath(e) is not null) || FindOnPath("xdg-open") is not null;

    public bool OpenInEditor(string directory)
    {
        if (!Directory.Exists(directory)) return false;
        // Example: with only gedit and xdg-open on PATH, gedit is chosen. xdg-open is used only
        // when no listed editor is found.
        var editor = Editors.Select(FindOnPath).FirstOrDefault(p => p is not null) ?? FindOnPath("xdg-open");
        return editor is not null && Start(editor, [directory], directory);
    }

    public bool OpenInTerminal(string directory, ShellInfo? shell = null)
    {
        if (!Directory.Exists(directory)) return false;
        // The shell and its default arguments go after the terminal's flag: gnome-terminal
        // receives "--", then the shell path, then its arguments.
        var command = new List<string>();
        if (shell is not null && !string.IsNullOrEmpty(shell.Executable))
        {
            command.Add(shell.Executable);
            command.AddRange(shell.DefaultArguments);
        }
        else
        {
            command.Add(FindOnPath("bash") ?? "/bin/sh");
        }

        // Only the first terminal found on PATH is tried. Its Start result is returned as is, so a
        // failed launch does not fall through to the next entry. kitty has no flag, so the command
        // follows its name directly.
        foreach (var (name, flag) in Terminals)
        {
            var terminal = FindOnPath(name);
            if (terminal is null) continue;
            var args = new List<string>();
            if (flag is not null) args.Add(flag);
            args.AddRange(command);
            return Start(terminal, args, directory);
        }
        _logger.LogInformation("No terminal emulator found on PATH.");
        return false;
    }

    public bool RevealInFileExplorer(string directory)
        => Directory.Exists(directory) && XdgOpen(directory);

    /// <summary>xdg file managers have no portable select flag, so the parent folder is opened.</summary>
    public bool RevealFileInFileExplorer(string filePath)
    {
        if (!File.Exists(filePath)) return false;
        var parent = Path.GetDirectoryName(Path.GetFullPath(filePath));
        return parent is not null && XdgOpen(parent);
    }

    private bool XdgOpen(string target)
    {
        var xdg = FindOnPath("xdg-open");
        if (xdg is null)
        {
            _logger.LogInformation("xdg-open is not on PATH; cannot open {Target}.", target);
            return false;
        }
        return Start(xdg, [target], null);
    }

    /// <summary>
    /// A null process or any exception while starting is reported as false. Disposing the Process
    /// object releases only the handle, and the launched program keeps running.
    /// </summary>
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

    /// <summary>
    /// Returns the first PATH directory, in PATH order, that holds a file with this exact name, and
    /// skips empty segments. Returns null when PATH is unset or empty. Only the file's existence is
    /// checked.
    /// </summary>
    internal static string? FindOnPath(string name)
    {
        var pathVar = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathVar)) return null;
        foreach (var dir in pathVar.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}
