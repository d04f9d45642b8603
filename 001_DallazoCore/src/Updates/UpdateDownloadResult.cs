/*
 * The named factories keep the fields consistent per status: only Success carries a path and a
 * verification flag. Every failure except cancellation carries an error text.
 */
namespace Dallazo.Core.Updates;

/// <summary>
/// The outcome of an update download; FilePath is set only on success.
/// </summary>
public sealed record UpdateDownloadResult(UpdateDownloadStatus Status, string? FilePath, bool HashVerified, string? Error)
{
    public bool Succeeded => Status == UpdateDownloadStatus.Succeeded;

    public static UpdateDownloadResult Success(string path, bool verified) => new(UpdateDownloadStatus.Succeeded, path, verified, null);

    public static UpdateDownloadResult Invalid(string error) => new(UpdateDownloadStatus.InvalidUrl, null, false, error);

    public static UpdateDownloadResult Network(string error) => new(UpdateDownloadStatus.NetworkError, null, false, error);

    public static UpdateDownloadResult Io(string error) => new(UpdateDownloadStatus.IoError, null, false, error);

    /// <summary>
    /// The error text names both SHA-256 values exactly as they were passed in.
    /// </summary>
    public static UpdateDownloadResult HashMismatchResult(string expected, string actual) =>
        new(UpdateDownloadStatus.HashMismatch, null, false, $"Expected SHA-256 {expected}, got {actual}.");

    /// <summary>
    /// Canceled is the only non-success status whose Error is null.
    /// </summary>
    public static UpdateDownloadResult CanceledResult() => new(UpdateDownloadStatus.Canceled, null, false, null);
}
