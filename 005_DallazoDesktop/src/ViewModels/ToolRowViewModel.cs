using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One row of the Toolchains page: a tool Dallazo knows how to find, and what the last probe found
/// of it (its executable, version and where it comes from), or that it is missing.
/// </summary>
public sealed class ToolRowViewModel
{
    public ToolRowViewModel(ToolCategory category, string name, string? executable, string? version, ToolSource? source)
    {
        Category = category;
        Name = name;
        Executable = executable;
        Version = version;
        Source = source;
    }

    public ToolCategory Category { get; }

    public string Name { get; }

    /// <summary>Full path of the executable; null when the tool was not found.</summary>
    public string? Executable { get; }

    /// <summary>Null when the tool was not found or did not print a version.</summary>
    public string? Version { get; }

    public ToolSource? Source { get; }

    public bool IsDetected => Executable is not null;

    public bool IsMissing => !IsDetected;

    /// <summary>Where the tool was found (PATH, a XAMPP/WAMP/Laragon bundle, a custom folder).</summary>
    public string? SourceText => Source switch
    {
        ToolSource.Path => "PATH",
        ToolSource.Xampp => "XAMPP",
        ToolSource.Wamp => "WAMP",
        ToolSource.Laragon => "Laragon",
        ToolSource.Custom => "Custom",
        _ => null,
    };
}
