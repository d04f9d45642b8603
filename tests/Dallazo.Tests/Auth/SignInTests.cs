using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Auth;
using Dallazo.Core.DependencyInjection;
using Dallazo.Core.Linux.DependencyInjection;
using Dallazo.Core.Models;
using Dallazo.Stubs.SignInServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dallazo.Tests.Auth;

/// <summary>Runs the sign-in stand-in on 127.0.0.1 and points CloudConfig at it.</summary>
public sealed class SignInStandInFixture : IDisposable
{
    private readonly IDisposable _server;

    public SignInStandInFixture()
    {
        var port = FreePort();
        _server = SignInStandIn.Start(port);
        BaseUrl = $"http://127.0.0.1:{port}";
        // CloudConfig reads this process-wide variable, so every test that points it elsewhere
        // must run outside any parallel collection.
        Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, BaseUrl);
    }

    public string BaseUrl { get; }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        // Unset so no later test reads this fixture's URL after the server is gone.
        Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, null);
        _server.Dispose();
    }
}

/// <summary>
/// Tests that point <see cref="CloudConfig.BaseUrlVariable"/> at a stand-in run one at a time, in
/// the desktop tests' collection, since the Licence page's test does both.
/// </summary>
public static class SignInStandInCollection
{
    /// <summary>
    /// Sharing the desktop collection's name makes xUnit run these tests one after another with the
    /// desktop tests.
    /// </summary>
    public const string Name = Desktop.DesktopCollection.Name;
}

[Collection(SignInStandInCollection.Name)]
public sealed class SignInTests : IClassFixture<SignInStandInFixture>
{
    /// <summary>
    /// Stored as Pro with an hour left; the tests below show that a stored tier alone never makes
    /// the licence Pro.
    /// </summary>
    private static readonly StoredTokens StoredPro = new(
        "access", "refresh", DateTimeOffset.UtcNow.AddHours(1), null, "fp-0123456789", "acc-1", "dev@example.com", Tier.Pro);

    private readonly SignInStandInFixture _standIn;
    private readonly MemoryTokenStore _store = new();
    private readonly HttpClient _browser = new();

    public SignInTests(SignInStandInFixture standIn) => _standIn = standIn;

    /// <summary>
    /// The browser delegate receives the authorize URL in place of opening a real browser.
    /// </summary>
    private AuthService NewAuth(Action<string> browser) => new(
        new HttpAuthApiClient(NullLogger<HttpAuthApiClient>.Instance),
        _store, new Fingerprint(), NullLogger<AuthService>.Instance, browser);

    [Fact]
    public async Task WithNoStoredTokensTheGateIsFreeAndCapsProjects()
    {
        // Throwing here fails the test if restoring from an empty store ever starts a browser
        // sign-in.
        var auth = NewAuth(_ => throw new InvalidOperationException("no browser"));
        await auth.RestoreFromStoreAsync();
        var gate = new FeatureGate(new LicenseService(auth));

        Assert.False(auth.IsAuthenticated);
        Assert.Equal(FeatureGate.FreeMaxProjects, gate.MaxProjects);
        Assert.Equal(FeatureGate.FreeSessionDisplayCap, gate.UiSessionDisplayCap);
        Assert.False(gate.CanSeeRegressionVerdict);
    }

    [Fact]
    public async Task CodeExchangeIsRefusedAndNothingIsStored()
    {
        // A browser that comes back with a code: the stand-in then refuses the exchange.
        var auth = NewAuth(url =>
        {
            var query = HttpUtility.ParseQueryString(new Uri(url).Query);
            _ = _browser.GetAsync($"{query["redirect_uri"]}?code=abc&state={query["state"]}");
        });

        var outcome = await auth.SignInAsync();

        Assert.Equal(SignInOutcomeKind.Failed, outcome.Kind);
        Assert.Equal(Tier.Free, auth.Tier);
        Assert.Null(_store.Tokens);
    }

    [Fact]
    public async Task RestoredTokensAreRefusedOnRefreshAndSignedOut()
    {
        _store.Tokens = StoredPro;
        var auth = NewAuth(_ => { });
        var license = new LicenseService(auth);

        await auth.RestoreFromStoreAsync();

        Assert.False(auth.IsAuthenticated);
        Assert.False(license.IsPro);
        Assert.Null(_store.Tokens);
    }

    [Fact]
    public async Task StoredProTierWithoutAServerAnswerStaysFree()
    {
        _store.Tokens = StoredPro;
        var auth = NewAuth(_ => { });
        var license = new LicenseService(auth);
        // Nothing listens on loopback port 1, so the refresh is unreachable: the tokens are kept
        // but no server confirms the tier.
        Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, "http://127.0.0.1:1");
        try
        {
            await auth.RestoreFromStoreAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, _standIn.BaseUrl);
        }

        Assert.True(auth.IsAuthenticated);
        Assert.False(license.IsPro);
        Assert.False(new FeatureGate(license).CanSeeRegressionVerdict);
    }

    [Fact]
    public async Task ARefreshThatOutlastsTheClientTimeoutIsUnreachable()
    {
        // A server that takes the connection and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The listener accepts the connection but never answers, so the 300 ms timeout must map to
        // Unreachable rather than throw.
        var api = new HttpAuthApiClient(new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) }, NullLogger<HttpAuthApiClient>.Instance);
        Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        try
        {
            Assert.Same(RefreshResult.Unreachable, await api.RefreshAsync("refresh", "fp-0123456789abcdef"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, _standIn.BaseUrl);
            silent.Stop();
        }
    }

    [Fact]
    public async Task AServerTheVariableNamesGrantsNoProEvenWhenItAnswersPro()
    {
        // Any server on 127.0.0.1 that answers every call (refresh included) with a Pro token set.
        using var server = new HttpListener();
        var url = $"http://127.0.0.1:{SignInStandInFixture.FreePort()}";
        server.Prefixes.Add(url + "/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // No status is set, so every answer is 200.
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                    """{"access_token":"a","refresh_token":"r","access_token_expires_at":"2030-01-01T00:00:00Z","tier":"pro"}"""));
                context.Response.Close();
            }
        });
        // The memory store is registered last, so it is the ITokenStore resolved over any from the
        // Linux registrations.
        var services = new ServiceCollection().AddLogging().AddDallazoCore().AddDallazoLinux().AddSingleton<ITokenStore>(_store);
        await using var provider = services.BuildServiceProvider();
        var auth = provider.GetRequiredService<IAuthService>();
        _store.Tokens = StoredPro;
        Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, url);
        try
        {
            await auth.RestoreFromStoreAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable(CloudConfig.BaseUrlVariable, _standIn.BaseUrl);
        }

        Assert.True(auth.IsAuthenticated);
        Assert.Equal("a", auth.CurrentAccessToken);
        // The tokens from this server are taken (access token "a"), yet its Pro answer grants
        // nothing.
        Assert.False(provider.GetRequiredService<ILicenseService>().IsPro);
    }

    internal sealed class MemoryTokenStore : ITokenStore
    {
        public StoredTokens? Tokens { get; set; }

        public Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
        {
            Tokens = tokens;
            return Task.CompletedTask;
        }

        public Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Tokens);

        public Task ClearAsync(CancellationToken cancellationToken = default)
        {
            Tokens = null;
            return Task.CompletedTask;
        }
    }

    internal sealed class Fingerprint : IDeviceFingerprintProvider
    {
        public string GetFingerprint() => "fp-0123456789abcdef";
    }
}
