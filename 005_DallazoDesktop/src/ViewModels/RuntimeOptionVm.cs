using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One entry of the project settings' runtime picker: the default (no pin), an install the probe
/// found, or a pin kept from the project (flagged stale when its executable is gone).
/// </summary>
public sealed class RuntimeOptionVm
{
    private RuntimeOptionVm(RuntimeSelection? selection, string label, string? detail, bool isStale)
    {
        Selection = selection;
        Label = label;
        Detail = detail;
        IsStale = isStale;
    }

    /// <summary>The pin this option saves; null for the default.</summary>
    public RuntimeSelection? Selection { get; }

    public string Label { get; }

    /// <summary>The executable path (and where it was found), shown under the label.</summary>
    public string? Detail { get; }

    public bool IsStale { get; }

    public static RuntimeOptionVm Default() =>
        new(null, "Default (whatever the shell finds)", null, false);

    public static RuntimeOptionVm FromInstall(RuntimeInstall install) =>
        new(new RuntimeSelection(install.Kind, install.ExecutablePath, install.Version),
            KindLabel(install.Kind) + " " + install.Version,
            install.ExecutablePath + " · " + install.Source,
            false);

    public static RuntimeOptionVm FromSelection(RuntimeSelection selection, bool stale) =>
        new(selection,
            KindLabel(selection.Kind) + " " + (selection.Version ?? "?") + (stale ? " (not found)" : string.Empty),
            selection.ExecutablePath,
            stale);

    public static string KindLabel(RuntimeKind kind) => kind switch
    {
        RuntimeKind.Php => "PHP",
        RuntimeKind.Python => "Python",
        RuntimeKind.Node => "Node.js",
        RuntimeKind.DotNet => ".NET",
        RuntimeKind.Ruby => "Ruby",
        RuntimeKind.Java => "Java",
        _ => kind.ToString(),
    };

    public override string ToString() => Label;
}
