/*
 * Registers an update checker that reports version 1.0.0 and whose HttpClient sends every request
 * to an in-process handler, so the manifest never comes from the network. The test turns the
 * automatic check off and on in settings, runs the banner's start check each time and counts the
 * handler's requests. The manifest announces 9.9.9, so a check that finds a slot for this platform
 * shows that version in the banner title.
 */
using System.Net;
using System.Runtime.InteropServices;
using Dallazo.Core.Settings;
using Dallazo.Core.Updates;
using Dallazo.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Desktop;

/// <summary>The check at start, with the manifest served by a handler in the test.</summary>
[Collection(DesktopCollection.Name)]
public sealed class UpdateBannerTests() : DesktopTestHost("updates", services => services.AddSingleton<IUpdateChecker>(
    new HttpUpdateChecker(new HttpClient(Server), NullLogger<HttpUpdateChecker>.Instance, "https://updates.test/latest.json", "1.0.0")))
{
    /// <summary>
    /// Static, because the base-constructor arguments that build the checker cannot reach instance
    /// members.
    /// </summary>
    private static readonly ManifestServer Server = new();

    [Fact]
    public Task TheCheckAtStartShowsTheNewerVersionOnlyWhenTheToggleIsOn() => HeadlessUi.RunAsync(async () =>
    {
        // Linux on Arm has no slot in the manifest: no request and no banner there.
        var hasSlot = RuntimeInformation.OSArchitecture == Architecture.X64 || OperatingSystem.IsMacOS();
        var settings = _provider.GetRequiredService<SettingsService>();
        var banner = _provider.GetRequiredService<MainWindowViewModel>().UpdateBanner;

        // With the toggle off, the start check is expected to send no request and keep the banner
        // hidden.
        await settings.UpdateAsync(s => s with { AutoUpdateCheckEnabled = false });
        await banner.CheckAtStartAsync();
        Assert.Equal(0, Server.Requests);
        Assert.False(banner.IsVisible);

        await settings.UpdateAsync(s => s with { AutoUpdateCheckEnabled = true });
        await banner.CheckAtStartAsync();
        // The count is cumulative: it is still 0 after the check with the toggle off, so one
        // request here means one check.
        Assert.Equal(hasSlot ? 1 : 0, Server.Requests);
        // The title is compared only when the banner is visible, so a hidden banner compares as
        // null.
        Assert.Equal(hasSlot ? "Dallazo 9.9.9 is available" : null, banner.IsVisible ? banner.Title : null);
    });

    private sealed class ManifestServer : HttpMessageHandler
    {
        /// <summary>
        /// A public field, so that Interlocked.Increment can take it by ref.
        /// </summary>
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Requests);
            // Every listed platform shares one slot, and the keys are linux-x64, osx-x64,
            // osx-arm64 and win-x64, which is what hasSlot mirrors.
            var slot = """{ "url": "https://updates.test/dallazo-9.9.9.AppImage" }""";
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($$"""
                    { "version": "9.9.9", "downloads": { "linux-x64": {{slot}}, "osx-x64": {{slot}}, "osx-arm64": {{slot}}, "win-x64": {{slot}} } }
                    """),
            });
        }
    }
}
