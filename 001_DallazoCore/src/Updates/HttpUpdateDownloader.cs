using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Updates;

/// <summary>
/// Streaming HTTPS downloader. Bytes are written straight to the
/// target path while SHA-256 is computed in the same pass; when the
/// manifest carries a digest, a mismatch deletes the file.
///
/// <para>
/// Cleanup discipline: every failure path — HTTP error, hash
/// mismatch, IO error, cancellation — leaves no partial
/// installer behind. Failed downloads are re-fetched
/// from scratch on the next attempt.
/// </para>
/// </summary>
public sealed class HttpUpdateDownloader : IUpdateDownloader
{
	/// <summary>
	/// This stays under the 85,000-byte large object heap threshold, so the buffer is an ordinary
	/// heap allocation.
	/// </summary>
	private const int BufferSize = 81920; // 80 KiB

	private readonly HttpClient _http;
	private readonly ILogger<HttpUpdateDownloader> _logger;

	public HttpUpdateDownloader(HttpClient http, ILogger<HttpUpdateDownloader> logger)
	{
		_http = http ?? throw new ArgumentNullException(nameof(http));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	public async Task<UpdateDownloadResult> DownloadAsync(
		UpdateInfo update,
		IProgress<UpdateDownloadProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		if (update is null)
		{
			throw new ArgumentNullException(nameof(update));
		}

		if (!Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var uri)
			|| uri.Scheme != Uri.UriSchemeHttps)
		{
			_logger.LogWarning(
				"Update download refused — URL is not absolute HTTPS: {Url}",
				update.DownloadUrl);
			return UpdateDownloadResult.Invalid("Download URL is not absolute HTTPS.");
		}

		// Stage in the OS temp dir, not next to the executable.
		string targetPath = BuildTargetPath(update, uri);

		try
		{
			// GetDirectoryName is non-null here because the target path is always combined under
			// the temp root.
			Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

			using var response = await _http
				.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
				.ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
			{
				_logger.LogDebug("Update download failed with status {Status}.", (int)response.StatusCode);
				return UpdateDownloadResult.Network($"HTTP {(int)response.StatusCode}.");
			}

			// Content-Length wins. The manifest size is used only when positive. Null leaves
			// progress indeterminate.
			long? total = response.Content.Headers.ContentLength
				?? (update.SizeBytes > 0 ? update.SizeBytes : null);

			using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

			long downloaded = 0;
			progress?.Report(new UpdateDownloadProgress(0, total));

			// FileMode.Create truncates any leftover file at the same path, so each attempt starts
			// from zero bytes.
			await using (var file = new FileStream(
				targetPath,
				FileMode.Create,
				FileAccess.Write,
				FileShare.None,
				bufferSize: BufferSize,
				useAsync: true))
			{
				var buffer = new byte[BufferSize];
				int read;
				while ((read = await source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken).ConfigureAwait(false)) > 0)
				{
					await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
					// Only the bytes actually written are hashed, so the digest covers exactly
					// what is on disk.
					hasher.AppendData(buffer, 0, read);
					downloaded += read;
					progress?.Report(new UpdateDownloadProgress(downloaded, total));
				}
			}

			// Both sides are lowercase hex, so the manifest digest may use either case or
			// surrounding whitespace.
			var actualHash = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
			bool verified = false;
			if (!string.IsNullOrWhiteSpace(update.Sha256))
			{
				var expected = update.Sha256.Trim().ToLowerInvariant();
				if (!string.Equals(actualHash, expected, StringComparison.Ordinal))
				{
					_logger.LogWarning(
						"Update download hash mismatch for {Version} — expected {Expected}, got {Actual}. Deleting.",
						update.Version, expected, actualHash);
					TryDelete(targetPath);
					return UpdateDownloadResult.HashMismatchResult(expected, actualHash);
				}
				verified = true;
			}
			else
			{
				// Manifest carried no hash — soft trust. Logged so
				// the gap is auditable in field reports.
				_logger.LogDebug("Update manifest carried no SHA-256 for {Version} — skipping verification.", update.Version);
			}

			_logger.LogInformation(
				"Update {Version} downloaded to {Path} (verified={Verified}).",
				update.Version, targetPath, verified);

			return UpdateDownloadResult.Success(targetPath, verified);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			TryDelete(targetPath);
			return UpdateDownloadResult.CanceledResult();
		}
		catch (HttpRequestException ex)
		{
			_logger.LogDebug(ex, "Update download transport error.");
			TryDelete(targetPath);
			return UpdateDownloadResult.Network(ex.Message);
		}
		catch (IOException ex)
		{
			_logger.LogDebug(ex, "Update download I/O error.");
			TryDelete(targetPath);
			return UpdateDownloadResult.Io(ex.Message);
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Update download failed unexpectedly.");
			TryDelete(targetPath);
			return UpdateDownloadResult.Io(ex.Message);
		}
	}

	private static string BuildTargetPath(UpdateInfo update, Uri uri)
	{
		// Trust the URL's basename when it looks like an installer;
		// otherwise fall back to a version-keyed name. The platform-
		// specific extension comes along with the basename.
		var root = Path.Combine(Path.GetTempPath(), "Dallazo", "updates");

		var fileName = Path.GetFileName(uri.LocalPath);
		var ext = Path.GetExtension(fileName);

		// Matching is case-insensitive, so "Setup.EXE" counts as an installer name.
		var looksLikeInstaller = ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
			|| ext.Equals(".dmg", StringComparison.OrdinalIgnoreCase)
			|| ext.Equals(".appimage", StringComparison.OrdinalIgnoreCase)
			|| ext.Equals(".msi", StringComparison.OrdinalIgnoreCase)
			|| ext.Equals(".pkg", StringComparison.OrdinalIgnoreCase);

		var safeName = looksLikeInstaller && !string.IsNullOrWhiteSpace(fileName)
			? fileName
			: $"DallazoSetup-{Sanitize(update.Version)}{(string.IsNullOrEmpty(ext) ? ".exe" : ext)}";

		return Path.Combine(root, safeName);
	}

	private static string Sanitize(string version)
	{
		foreach (var c in Path.GetInvalidFileNameChars())
		{
			// Replacing invalid characters keeps a version string from adding path separators to
			// the file name.
			version = version.Replace(c, '_');
		}
		return version;
	}

	private static void TryDelete(string path)
	{
		try
		{
			if (File.Exists(path))
			{
				File.Delete(path);
			}
		}
		catch
		{
			// Cleanup-on-failure is best-effort.
		}
	}
}
