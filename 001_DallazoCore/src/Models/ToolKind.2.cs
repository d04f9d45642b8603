namespace Dallazo.Core.Models;

/// <summary>
/// Numbered in blocks: languages from 0, databases from 100, tools from 200; keep new members
/// within their block.
/// </summary>
public enum ToolKind
{
    NodeJs,
    Python,
    DotnetSdk,
    Java,
    Go,
    Rust,
    Ruby,
    Dart,
    Deno,
    Bun,
    Postgres = 100,
    MongoDb,
    Redis,
    Sqlite,
    Git = 200,
    Docker,
    Npm,
    Pnpm,
    Yarn,
    Pip,
    Cargo,
    Composer,
}
