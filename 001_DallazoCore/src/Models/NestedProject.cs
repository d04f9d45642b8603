namespace Dallazo.Core.Models;

public sealed record NestedProject(string RelativePath, string FullPath, IReadOnlyList<DetectedTechnology> Technologies);
