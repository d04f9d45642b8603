using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Updates;

/// <summary>
/// Fetches and parses the update manifest at startup, picks
/// the entry for the running platform's RID, and resolves to
/// an <see cref="UpdateInfo"/> when a strictly-newer release
/// is available.
///
/// <para>
/// Failure modes — every one returns <c>null</c> so the banner
/// stays hidden:
/// <list type="bullet">
/// <item>Manifest URL is not absolute HTTPS.</item>
/// <item>JSON parse fails (corrupt / wrong schema / wrong URL).</item>
/// <item>The manifest has no entry for the running RID.</item>
/// <item>The manifest's <c>version</c> is not strictly newer than
/// <c>runningVersion</c>.</item>
/// <item>Network timeout, transport error, or non-success HTTP
/// status — we don't retry; the next process launch is the
/// retry.</item>
/// </list>
/// </para>
/// </summary>
public sealed class HttpUpdateChecker : IUpdateChecker
{
	/// <summary>
	/// Hard cap on the total time the checker is willing to wait
	/// for manifest. Bounds the worst case (slow / hung network)
	/// so a boot-time check can never stretch the launch path.
	/// </summary>
	private static readonly TimeSpan TotalTimeout = TimeSpan.FromSeconds(10);

	/// <summary>
	/// Snake-case naming maps manifest keys such as released_at and minimum_supported_version onto
	/// these PascalCase DTO properties.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
	};

	private readonly HttpClient _http;
	private readonly ILogger<HttpUpdateChecker> _logger;
	private readonly string _manifestUrl;
	private readonly string _runningVersion;
	private readonly string _platformRid;

	public HttpUpdateChecker(
		HttpClient http,
		ILogger<HttpUpdateChecker> logger,
		string manifestUrl,
		string runningVersion)
	{
		_http = http ?? throw new ArgumentNullException(nameof(http));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_manifestUrl = manifestUrl ?? throw new ArgumentNullException(nameof(manifestUrl));
		// A null version becomes empty, which makes CheckAsync return null before any network
		// call.
		_runningVersion = runningVersion ?? string.Empty;
		// Resolved once per instance, since the OS and architecture cannot change while the
		// process runs.
		_platformRid = DetectPlatformRid();
	}

	public async Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken = default)
	{
		// With no running version there is nothing to compare against, so the check never goes to
		// the network.
		if (string.IsNullOrWhiteSpace(_runningVersion))
		{
			return null;
		}

		if (!Uri.TryCreate(_manifestUrl, UriKind.Absolute, out var manifestUri)
			|| manifestUri.Scheme != Uri.UriSchemeHttps)
		{
			_logger.LogDebug(
				"Update check skipped — manifest URL is not absolute HTTPS: {Url}",
				_manifestUrl);
			return null;
		}

		if (string.IsNullOrEmpty(_platformRid))
		{
			_logger.LogDebug("Update check skipped — running platform has no RID slot in the manifest.");
			return null;
		}

		ManifestDocument? doc;
		try
		{
			// The linked token fires on caller cancellation or after TotalTimeout. Because headers
			// are read first, the timeout covers both the GET and the body read.
			using var timeoutCts = new CancellationTokenSource(TotalTimeout);
			using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
			using var response = await _http
				.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token)
				.ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
			{
				_logger.LogDebug("Update manifest fetch failed with status {Status}.", (int)response.StatusCode);
				return null;
			}

			doc = await response.Content
				.ReadFromJsonAsync<ManifestDocument>(JsonOptions, linkedCts.Token)
				.ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return null;
		}
		catch (OperationCanceledException)
		{
			// Total timeout fired — soft fail.
			_logger.LogDebug("Update manifest fetch timed out after {Seconds}s.", TotalTimeout.TotalSeconds);
			return null;
		}
		catch (HttpRequestException ex)
		{
			_logger.LogDebug(ex, "Update manifest fetch failed: {Message}", ex.Message);
			return null;
		}
		catch (JsonException ex)
		{
			_logger.LogDebug(ex, "Update manifest JSON parse failed.");
			return null;
		}
		catch (Exception ex)
		{
			// Defensive catch — a malformed manifest served by a
			// hostile mirror, an unexpected stream EOF, etc. must
			// not crash the boot path.
			_logger.LogDebug(ex, "Update check threw unexpectedly.");
			return null;
		}

		// ReadFromJsonAsync yields null when the body is the JSON literal null.
		if (doc is null
			|| string.IsNullOrWhiteSpace(doc.Version)
			|| doc.Downloads is null)
		{
			return null;
		}

		if (!doc.Downloads.TryGetValue(_platformRid, out var slot) || slot is null)
		{
			// Manifest published without our platform's installer —
			// happens during a CI rollout where one RID lags
			// behind, or when a super-old build is still querying
			// for an installer we no longer ship. Soft-fail.
			return null;
		}

		// IsNewer is false when either side fails to parse, so an unparseable version never shows
		// the banner.
		if (!IsNewer(doc.Version, _runningVersion))
		{
			return null;
		}

		// Surface only HTTPS URLs to the UI — if the manifest gets
		// hijacked to point downloads at an http:// or a file://
		// URL, the in-app update path should refuse rather than
		// silently launching the file scheme.
		if (!Uri.TryCreate(slot.Url, UriKind.Absolute, out var downloadUri)
			|| downloadUri.Scheme != Uri.UriSchemeHttps)
		{
			_logger.LogWarning(
				"Update manifest's download URL for {Rid} is not HTTPS — refusing to surface.",
				_platformRid);
			return null;
		}

		// True when the minimum is strictly above the running version. Minimum 2.0 with running
		// 1.9 gives true; running 2.0 gives false.
		var runningBelowMinimum = !string.IsNullOrWhiteSpace(doc.MinimumSupportedVersion)
            && IsNewer(doc.MinimumSupportedVersion!, _runningVersion);

		return new UpdateInfo(
			Version: doc.Version!,
			ReleasedAt: doc.ReleasedAt ?? DateTimeOffset.UtcNow,
			DownloadUrl: slot.Url,
			Sha256: slot.Sha256 ?? string.Empty,
			SizeBytes: slot.SizeBytes ?? 0L,
			ReleaseNotesUrl: doc.ReleaseNotesUrl,
			IsMinimumSupported: runningBelowMinimum);
	}

	/// <summary>
	/// Map the running process's <see cref="RuntimeInformation"/>
	/// to one of the manifest's published RID slots. Returns an
	/// empty string when the platform combination isn't in the
	/// release matrix — guards against architectures we don't
	/// ship installers for.
	/// </summary>
	private static string DetectPlatformRid()
	{
		// This is the OS architecture, not the process architecture, so an x64 process emulated on
		// Arm64 maps to arm64.
		var arch = RuntimeInformation.OSArchitecture switch
		{
			Architecture.X64 => "x64",
			Architecture.Arm64 => "arm64",
			_ => string.Empty,
		};

		if (arch == string.Empty)
		{
			return string.Empty;
		}

		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			// On Windows and Linux only x64 has a slot; on macOS both architectures do.
			return arch == "x64" ? "win-x64" : string.Empty;
		}

		if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
		{
			return $"osx-{arch}";
		}

		if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			return arch == "x64" ? "linux-x64" : string.Empty;
		}

		return string.Empty;
	}

	/// <summary>
	/// Parse <paramref name="candidate"/> and
	/// <paramref name="current"/> as
	/// <see cref="System.Version"/>s and return true only when
	/// candidate is strictly greater. Both sides are allowed to
	/// carry a SemVer pre-release / build suffix (<c>-beta</c> /
	/// <c>+sha</c>), which we strip to the numeric prefix for
	/// comparison.
	/// </summary>
	private static bool IsNewer(string candidate, string current)
	{
		if (!TryParseSemver(candidate, out var c) || !TryParseSemver(current, out var r))
		{
			return false;
		}
		// System.Version counts missing components as -1, so "1.2.0" is newer than "1.2".
		return c > r;
	}

	private static bool TryParseSemver(string s, out Version v)
	{
		// Assigned first so the out parameter is set on the early-return path.
		v = new Version(0, 0, 0);
		if (string.IsNullOrWhiteSpace(s))
		{
			return false;
		}
		// Strip any pre-release / build suffix.
		int dash = s.IndexOf('-');
		int plus = s.IndexOf('+');
		// The cut is the earlier of '-' and '+', or -1 if neither occurs. "1.4.0+build-7" cuts at
		// the '+' and gives "1.4.0".
		int cut = dash < 0 ? plus : plus < 0 ? dash : Math.Min(dash, plus);
		string numeric = cut < 0 ? s : s[..cut];
		// `System.Version` requires major.minor at minimum — pad
		// a single-component source with a `.0` minor.
		if (!numeric.Contains('.'))
		{
			// For example, "3" becomes "3.0". "3-beta" is cut to "3" first, so it also becomes
			// "3.0".
			numeric += ".0";
		}
		return Version.TryParse(numeric, out v!);
	}

	/// <summary>
	/// Private DTO matching the manifest schema. Kept inside the
	/// checker so the public surface stays decoupled from the wire
	/// format — callers consume the public
	/// <see cref="UpdateInfo"/> instead.
	/// </summary>
	private sealed class ManifestDocument
	{
		public int? SchemaVersion { get; set; }
		public string? Version { get; set; }
		public DateTimeOffset? ReleasedAt { get; set; }
		public string? ReleaseNotesUrl { get; set; }
		public string? MinimumSupportedVersion { get; set; }
		public Dictionary<string, DownloadSlot>? Downloads { get; set; }
	}

	private sealed class DownloadSlot
	{
		/// <summary>
		/// A slot without a url keeps this empty string, which fails the HTTPS check in CheckAsync.
		/// </summary>
		public string Url { get; set; } = string.Empty;
		public string? Sha256 { get; set; }
		public long? SizeBytes { get; set; }
	}
}
