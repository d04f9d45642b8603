using System.Diagnostics;
using System.Runtime.Versioning;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Core.Windows.Shells;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Windows.Launching;

/// <summary>
/// Hands folders to the desktop: a code editor's command found on PATH (else Explorer opens the
/// folder), a console window running the given shell (Command Prompt by default), Explorer, and
/// <c>explorer /select,</c> to pick out a file. Every method returns false when nothing could be
/// started.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsExternalLauncher : IExternalLauncher
{
    // Editors put a .cmd launcher on PATH (code.cmd), or their own .exe.
    private static readonly string[] Editors = ["code.cmd", "cursor.cmd", "codium.cmd", "subl.exe", "zed.exe"];

    private readonly ILogger<WindowsExternalLauncher> _logger;

    public WindowsExternalLauncher(ILogger<WindowsExternalLauncher> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Explorer, the fallback, is always there.</summary>
    public bool IsEditorAvailable => true;

    public bool OpenInEditor(string directory)
    {
        if (!Directory.Exists(directory)) return false;
        var editor = Editors.Select(WindowsShellResolver.FindOnPath).FirstOrDefault(p => p is not null);
        // A .cmd launcher runs in a console of its own, which is kept hidden.
        return editor is null
            ? Start("explorer.exe", Quote(directory), null)
            : Start(editor, Quote(directory), directory, hidden: true);
    }

    /// <summary>A console program started from the desktop, which has no console, gets a window of its own.</summary>
    public bool OpenInTerminal(string directory, ShellInfo? shell = null)
    {
        if (!Directory.Exists(directory)) return false;
        return shell is null || string.IsNullOrEmpty(shell.Executable)
            ? Start(WindowsShellResolver.CmdPath(), string.Empty, directory)
            : Start(shell.Executable, string.Join(' ', shell.DefaultArguments), directory);
    }

    public bool RevealInFileExplorer(string directory)
        => Directory.Exists(directory) && Start("explorer.exe", Quote(directory), null);

    public bool RevealFileInFileExplorer(string filePath)
        => File.Exists(filePath) && Start("explorer.exe", "/select," + Quote(Path.GetFullPath(filePath)), null);

    private bool Start(string fileName, string arguments, string? workingDirectory, bool hidden = false)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = hidden };
            if (workingDirectory is not null) psi.WorkingDirectory = workingDirectory;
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
    /// Always quoted, so cmd (which runs a .cmd launcher) takes characters such as &amp; in a path
    /// literally; a trailing separator is dropped so it can't escape the closing quote.
    /// </summary>
    private static string Quote(string path) => "\"" + Path.TrimEndingDirectorySeparator(path) + "\"";
}
