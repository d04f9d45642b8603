namespace Dallazo.Core.Models;

/// <summary>
/// Identifies the concrete kind of installed tool. Tied to <see cref="Category"/>
/// — virtual environments (Python venvs, future Node/Bun equivalents) are not
/// tracked because they don't carry cross-project state.
/// </summary>
public enum ToolKind
{
    // Language
    NodeJs = 0,
    Python = 1,
    DotnetSdk = 2,
    Java = 3,
    Go = 4,
    Rust = 5,
    Ruby = 6,
    Dart = 7,
    Deno = 8,
    Bun = 9,

    // Database
    Postgres = 100,
    MongoDb = 101,
    Redis = 102,
    Sqlite = 103,

    // Tool
    Git = 200,
    Docker = 201,
    Npm = 202,
    Pnpm = 203,
    Yarn = 204,
    Pip = 205,
    Cargo = 206,
    Composer = 207,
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
