namespace Dallazo.Core.Models;

/// <summary>
/// A runtime install that answered <c>--version</c>.
/// </summary>
public sealed record RuntimeInstall(
    RuntimeKind Kind,
    string ExecutablePath,
    string Version,
    string Source);
