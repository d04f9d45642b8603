/*
 * Immutable record describing a shell's executable setup.
 */
using System.Collections.Generic;

namespace Dallazo.Core.Models;

public sealed record ShellInfo(
    ShellKind Kind,
    string Executable,
    IReadOnlyList<string> DefaultArguments,
    string CommandFlag)
{
    /// <summary>
    /// Empty pairs ShellKind.Default with empty strings and no default arguments.
    /// </summary>
    public static readonly ShellInfo Empty = new(ShellKind.Default, string.Empty, [], string.Empty);
}
