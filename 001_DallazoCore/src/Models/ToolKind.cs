namespace Dallazo.Core.Models;

/// <summary>
/// Identifies the concrete kind of installed tool. Tied to <see cref="Category"/>
/// — virtual environments (Python venvs, future Node/Bun equivalents) are not
/// tracked because they don't carry cross-project state.
/// </summary>
public enum ToolKind
{
    // Language
    Python = 0,
    Node = 1,

    // Database
    PostgreSQL = 100,
    Redis = 101,

    // Tool
    Rredis = 200,
    Frpc = 201,
    Frps = 202,
    Docker = 203,
    VSCode = 204,
    NginxProxyManager = 205,
    Neo4j = 206,
    Chroma = 207,
}

public static class ToolKindExtensions
{
    /// <summary>
    /// Category follows the numeric ranges: 0–9 are languages and 100–103 are databases. Any other
    /// value, even one not declared, counts as a tool, so a new kind must be numbered inside its
    /// category's range.
    /// </summary>
    public static ToolCategory Category(this ToolKind kind) => (int)kind switch
    {
        >= 0 and <= 9 => ToolCategory.Language,
        >= 100 and <= 103 => ToolCategory.Database,
        _ => ToolCategory.Tool,
    };
}
