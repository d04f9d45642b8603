using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

/// <summary>
/// Cross-platform handoff to the host OS for "jump from in-app to the user's preferred tool" actions:
/// IDE, terminal, file browser. Default implementation in the desktop host shells out to
/// the platform-native command (<c>start</c> / <c>open</c> / <c>xdg-open</c>) folded with
/// any user-configured template from <c>AppSettings</c>; mobile hosts may use
/// <c>Process.Start</c> to trigger the OS handler (Files app, URL scheme) but typically have nothing useful
/// to surface.
/// </summary>
public interface IExternalLauncher
{
    /// <summary>True when the host can actually open a directory in an editor.</summary>
    bool IsEditorAvailable { get; }

    /// <summary>
    /// Opens <paramref name="directory"/> in the user's preferred editor (falls back to the OS default virtual directory handler).
    /// Returns <c>false</c> if no editor could be invoked.
    /// </summary>
    bool OpenInEditor(string directory);

    /// <summary>
    /// Launches a terminal rooted at <paramref name="directory"/>. Desktop hosts may ignore <paramref name="shell"/>
    /// when a custom template is configured; built-in fallbacks use Command Prompt on Windows and <c>bash</c> on
    /// Linux/macOS (current Dallazo product policy for that OS).
    /// </summary>
    bool OpenInTerminal(string directory, ShellInfo shell = null);

    /// <summary>Reveals <paramref name="directory"/> in the host file explorer.</summary>
    bool RevealInFileExplorer(string directory);

    /// <summary>
    /// Selects <paramref name="filePath"/> in the host file explorer with the file pre-highlighted
    /// (Windows: <c>explorer /select,&lt;path&gt;</c>; macOS: <c>open -R</c>; Linux: opens the parent
    /// directory because most xdg file managers don't expose a portable file-select flag).
    /// Returns <c>false</c> if the actual file doesn't exist or the OS handler refused.
    /// </summary>
    bool RevealFileInFileExplorer(string filePath);
}
