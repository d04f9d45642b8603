namespace Dallazo.Core.Models;

/// <summary>
/// A path where a runtime may be installed, and where it came from ("System", "pyenv", ...).
/// </summary>
public sealed record RuntimeCandidate(string ExecutablePath, string Source);
