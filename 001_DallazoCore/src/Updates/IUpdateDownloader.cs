/*
 * Downloads an update, with optional progress reporting, and returns an UpdateDownloadResult.
 */
namespace Dallazo.Core.Updates;

public interface IUpdateDownloader
{
    Task<UpdateDownloadResult> DownloadAsync(
        UpdateInfo update,
        IProgress<UpdateDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
