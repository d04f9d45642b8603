/*
 * Immutable status giving whether it is installed, a nullable resolved path, the expected binary
 * path, and whether that binary is available.
 */
namespace Dallazo.Core.Models;

public sealed record PathInstallStatus(bool IsInstalled, string? ResolvedPath, string ExpectedBinaryPath, bool BinaryAvailable);
