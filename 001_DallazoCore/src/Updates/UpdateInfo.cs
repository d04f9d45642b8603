/*
 * Describes one available update: its version, download location, optional hash, size and notes
 * link.
 */
namespace Dallazo.Core.Updates;

public sealed record UpdateInfo(
    string Version,
    DateTimeOffset? ReleasedAt,
    string DownloadUrl,
    string? Sha256,
    long? SizeBytes,
    string? ReleaseNotesUrl,
    bool IsMinimumSupported);
