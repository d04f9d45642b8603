namespace Dallazo.Core.Inspection;

/// <summary>
/// File-system helpers for the platforms' <see cref="Abstractions.IRuntimeLocationSource"/>.
/// </summary>
public static class RuntimeLocationHelpers
{
    /// <summary>
    /// The subdirectories of <paramref name="root"/> matching <paramref name="pattern"/>, or none
    /// when the root is missing or unreadable (version-manager folders often are not there).
    /// </summary>
    public static IReadOnlyList<string> SafeDirs(string root, string pattern)
    {
        try
        {
            return Directory.Exists(root) ? Directory.GetDirectories(root, pattern) : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
