namespace Dallazo.Core.Models;

/// <summary>
/// What <c>IProjectInspector</c> found in a project folder.
/// </summary>
public sealed record ProjectStackDetection(
    IReadOnlyList<DetectedTechnology> Technologies,
    string? SuggestedLaunchCommand,
    IReadOnlyList<NestedProject> NestedProjects,
    WebServerProfile? SuggestedWebServer,
    IReadOnlyList<ProjectDependency>? SuggestedDependencies,
    IReadOnlyList<string>? TopLevelFolders)
{
    public static ProjectStackDetection Empty { get; } = new([], null, [], null, null, []);

    public DetectedTechnology? Primary => Technologies.Count > 0 ? Technologies[0] : null;

    public IReadOnlyList<string> TopLevelFoldersOrEmpty => TopLevelFolders ?? [];
}
