/*
 * Twenty language and build-tool kinds; NodeJs is zero, so an unset value reads as NodeJs.
 */
namespace Dallazo.Core.Models;

public enum TechnologyKind
{
    NodeJs,
    Python,
    DotNet,
    JavaMaven,
    JavaGradle,
    Kotlin,
    Go,
    Rust,
    Php,
    Ruby,
    Cpp,
    C,
    Swift,
    Dart,
    Scala,
    Elixir,
    Haskell,
    Lua,
    Shell,
    PowerShell,
}
