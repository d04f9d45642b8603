namespace Dallazo.Core.Models;

/// <summary>
/// What a web server template resolved to launch, and the files it wrote for it.
/// </summary>
public sealed record LaunchPlan(
    string Executable,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    Uri? PreviewUrl = null,
    IReadOnlyList<string>? TempFilesToCleanup = null);
