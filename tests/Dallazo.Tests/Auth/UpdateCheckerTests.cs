using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Dallazo.Core.Updates;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Auth;

public sealed class UpdateCheckerTests
{
    private const string ManifestUrl = "https://updates.example/releases/latest.json";

    /// <summary>
    /// Only linux-x64 carries sha256 and size_bytes; the other slots give just a url.
    /// </summary>
    private const string Manifest = """
        {
          "schema_version": 1,
          "version": "1.4.0",
          "release_notes_url": "https://updates.example/releases/1.4.0",
          "downloads": {
            "linux-x64": { "url": "https://updates.example/dallazo-1.4.0-linux-x64.tar.gz", "sha256": "ab12", "size_bytes": 1234 },
            "osx-x64": { "url": "https://updates.example/dallazo-1.4.0-osx-x64.dmg" },
            "osx-arm64": { "url": "https://updates.example/dallazo-1.4.0-osx-arm64.dmg" },
            "win-x64": { "url": "https://updates.example/dallazo-1.4.0-win-x64.exe" }
          }
        }
        """;

    /// <summary>
    /// The manifest has a slot for this platform: x64 (Windows, macOS, Linux) and Arm64 on macOS.
    /// Elsewhere (Linux or Windows on Arm) the checker makes no request and reports nothing.
    /// </summary>
    private static readonly bool Slotted =
        RuntimeInformation.OSArchitecture == Architecture.X64 || OperatingSystem.IsMacOS() && RuntimeInformation.OSArchitecture == Architecture.Arm64;

    /// <summary>
    /// The handler answers every request with the manifest and records its URL, so no network is
    /// used.
    /// </summary>
    private static HttpUpdateChecker Checker(string runningVersion, ManifestHandler handler) =>
        new(new HttpClient(handler), NullLogger<HttpUpdateChecker>.Instance, ManifestUrl, runningVersion);

    [Fact]
    public async Task ReportsANewerVersionFromTheManifest()
    {
        var handler = new ManifestHandler();

        var update = await Checker("1.3.2", handler).CheckAsync();

        // Off a slotted platform no request is made, so both the recorded URL and the update are
        // null.
        Assert.Equal(Slotted ? ManifestUrl : null, handler.RequestedUrl);
        Assert.Equal(Slotted ? "1.4.0" : null, update?.Version);
        // Every slot's URL shares this prefix, so the check holds whichever slot the platform
        // picks.
        if (Slotted) Assert.StartsWith("https://updates.example/dallazo-1.4.0-", update!.DownloadUrl);
    }

    [Fact]
    public async Task ReportsNothingWhenTheManifestIsNotNewer()
    {
        // 1.10.0 is newer than 1.4.0 only when the versions are compared by number, not as text.
        var handler = new ManifestHandler();

        Assert.Null(await Checker("1.10.0", handler).CheckAsync());
        Assert.Equal(Slotted ? ManifestUrl : null, handler.RequestedUrl);
    }

    private sealed class ManifestHandler : HttpMessageHandler
    {
        public string? RequestedUrl { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Stays null when the checker never sends, which the tests read as "no request".
            RequestedUrl = request.RequestUri?.ToString();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Manifest, Encoding.UTF8, "application/json"),
            });
        }
    }
}
