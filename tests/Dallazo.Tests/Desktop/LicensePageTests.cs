/*
 * Builds the Licence page's view model by hand over a real AuthService and LicenseService, with
 * the in-memory token store and fingerprint from the sign-in tests. It checks what the page shows
 * after a purchase attempt that sign-in refuses.
 */
using Dallazo.Core.Auth;
using Dallazo.Desktop.ViewModels.Pages;
using Dallazo.Tests.Auth;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Desktop;

/// <summary>The Licence page's view model against the sign-in stand-in, which refuses.</summary>
[Collection(SignInStandInCollection.Name)]
public sealed class LicensePageTests : IClassFixture<SignInStandInFixture>
{
    private readonly HttpClient _browser = new();

    [Fact]
    public Task ReportsFreeAndShowsTheRefusalAfterBuyingSignsIn() => HeadlessUi.RunAsync(async () =>
    {
        // The "browser" follows the stand-in's redirect back to the app's loopback listener.
        var auth = new AuthService(new HttpAuthApiClient(NullLogger<HttpAuthApiClient>.Instance),
            new SignInTests.MemoryTokenStore(), new SignInTests.Fingerprint(), NullLogger<AuthService>.Instance, url => _ = _browser.GetAsync(url));
        var license = new LicenseService(auth);
        var page = new LicensePageViewModel(auth, license, new FeatureGate(license), NullLogger<LicensePageViewModel>.Instance);
        Assert.True(page.UserIsFree);

        // Buying signs in first. The refusal comes back as an access_denied error, the command
        // ends with nothing in flight, and the user stays free and signed out.
        await page.BuyProCommand.ExecuteAsync(null);

        Assert.True(page.HasBuyError);
        Assert.Contains("access_denied", page.BuyError);
        Assert.False(page.BuyInFlight);
        Assert.True(page.UserIsFree);
        Assert.False(page.UserIsPro);
        Assert.False(page.UserIsSignedIn);
    });
}
