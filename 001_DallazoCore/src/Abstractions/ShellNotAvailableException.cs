/*
 * Signals that a shell is unavailable, keeping its ShellKind in Kind beside the message.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public sealed class ShellNotAvailableException : Exception
{
    public ShellNotAvailableException(ShellKind kind, string message) : base(message)
    {
        Kind = kind;
    }

    public ShellKind Kind { get; }
}
