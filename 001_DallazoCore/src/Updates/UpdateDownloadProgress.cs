/*
 * Reports an update download's progress as bytes received so far plus an optional total.
 */
namespace Dallazo.Core.Updates;

public sealed record UpdateDownloadProgress(long DownloadedBytes, long? TotalBytes);
