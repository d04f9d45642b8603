using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Microsoft.Extensions.Logging;

namespace Dallazo.Core.Auth;

/// <summary>
/// Sign-in state over <see cref="IAuthApiClient"/> and <see cref="ITokenStore"/>. Sign-in is the
/// browser flow with PKCE: the browser opens <c>/oauth/authorize</c> on <see cref="CloudConfig"/>,
/// the service redirects back to a one-shot listener on 127.0.0.1, and the code is exchanged for
/// tokens.
/// </summary>
/// <remarks>
/// The tier is only ever the one the server reported in this process (exchange, refresh or
/// heartbeat). The tier inside stored tokens is not trusted: the store is a file the user can
/// edit, so a restore starts Free and refreshes to learn the tier.
/// </remarks>
internal sealed class AuthService : IAuthService
{
    /// <summary>How long the loopback listener waits for the browser to come back.</summary>
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly IAuthApiClient _api;
    private readonly ITokenStore _store;
    private readonly IDeviceFingerprintProvider _fingerprint;
    private readonly ILogger<AuthService> _logger;
    private readonly Action<string> _openBrowser;

    private StoredTokens? _tokens;
    private Tier _tier = Tier.Free;

    public AuthService(
        IAuthApiClient api,
        ITokenStore store,
        IDeviceFingerprintProvider fingerprint,
        ILogger<AuthService> logger)
        : this(api, store, fingerprint, logger, OpenInBrowser)
    {
    }

    /// <summary>Tests pass the browser in place of the platform's URL opener.</summary>
    internal AuthService(
        IAuthApiClient api,
        ITokenStore store,
        IDeviceFingerprintProvider fingerprint,
        ILogger<AuthService> logger,
        Action<string> openBrowser)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _openBrowser = openBrowser;
    }

    public bool IsRestored { get; private set; }

    public bool IsAuthenticated => _tokens is not null;

    public Tier Tier => _tier;

    public string? AccountEmail => string.IsNullOrEmpty(_tokens?.AccountEmail) ? null : _tokens.AccountEmail;

    public string? CurrentAccessToken => _tokens?.AccessToken;

    public event EventHandler? AuthStateChanged;

    public async Task RestoreFromStoreAsync(CancellationToken cancellationToken = default)
    {
        if (IsRestored)
        {
            return;
        }

        var stored = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (stored is not null && !string.IsNullOrEmpty(stored.AccessToken) && !string.IsNullOrEmpty(stored.RefreshToken))
        {
            _tokens = stored;
            // The refresh asks the server for the tier; a rejection signs out, no answer stays Free.
            await RefreshAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        }

        IsRestored = true;
        AuthStateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<SignInOutcome> SignInAsync(CancellationToken cancellationToken = default)
    {
        var fingerprint = _fingerprint.GetFingerprint();
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

        var port = FreeLoopbackPort();
        var redirectUri = $"http://127.0.0.1:{port}/callback";
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        var authorizeUrl = CloudConfig.BaseUrl + "/oauth/authorize"
            + "?response_type=code"
            + "&code_challenge=" + challenge
            + "&code_challenge_method=S256"
            + "&state=" + state
            + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
            + "&device_label=" + Uri.EscapeDataString(DeviceLabel.Build(fingerprint));

        try
        {
            _openBrowser(authorizeUrl);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open the browser for sign-in");
            return SignInOutcome.Failed("The browser could not be opened for sign-in.");
        }

        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync().WaitAsync(SignInTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return SignInOutcome.Cancelled();
        }
        catch (TimeoutException)
        {
            return SignInOutcome.Failed("Sign-in timed out before the browser came back.");
        }

        var query = context.Request.QueryString;
        var code = query["code"];
        var error = query["error"];
        var accepted = query["state"] == state && string.IsNullOrEmpty(error) && !string.IsNullOrEmpty(code);
        await AnswerBrowserAsync(context.Response, accepted
            ? "Signed in to Dallazo. You can close this tab."
            : "Dallazo sign-in did not complete. You can close this tab.").ConfigureAwait(false);

        if (query["state"] != state)
        {
            return SignInOutcome.Failed("The sign-in answer did not match this request.");
        }

        if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
        {
            _logger.LogInformation("Sign-in refused by the service: {Error}", error);
            return SignInOutcome.Failed($"Sign-in was refused ({error ?? "no code"}).");
        }

        var response = await _api.ExchangeCodeAsync(code, verifier, fingerprint, cancellationToken).ConfigureAwait(false);
        if (response is null)
        {
            return cancellationToken.IsCancellationRequested
                ? SignInOutcome.Cancelled()
                : SignInOutcome.Failed("The sign-in service did not accept the sign-in.");
        }

        var tokens = await ApplyAsync(response, fingerprint, cancellationToken).ConfigureAwait(false);
        return SignInOutcome.Success(tokens);
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        if (_tokens is { } tokens)
        {
            await _api.RevokeAsync(tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
        }

        await ClearAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> RefreshAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        if (_tokens is not { } tokens)
        {
            return false;
        }

        var fingerprint = _fingerprint.GetFingerprint();
        var result = await _api.RefreshAsync(tokens.RefreshToken, fingerprint, cancellationToken).ConfigureAwait(false);
        if (result is { IsSuccess: true, Tokens: { } fresh })
        {
            await ApplyAsync(fresh, fingerprint, cancellationToken).ConfigureAwait(false);
            return true;
        }

        if (result is { IsRejected: true })
        {
            // The server no longer honours this seat, so the local sign-in goes with it.
            _logger.LogInformation("Refresh token rejected; signing out");
            await ClearAsync(cancellationToken).ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>Takes the tier a heartbeat reported for the signed-in account.</summary>
    internal void ApplyServerTier(Tier tier)
    {
        if (_tokens is null || _tier == tier)
        {
            return;
        }

        _tier = tier;
        AuthStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task<StoredTokens> ApplyAsync(TokenExchangeResponse response, string fingerprint, CancellationToken cancellationToken)
    {
        var tokens = new StoredTokens(
            AccessToken: response.AccessToken,
            RefreshToken: response.RefreshToken,
            AccessTokenExpiresAt: response.AccessTokenExpiresAt,
            RefreshTokenExpiresAt: response.RefreshTokenExpiresAt,
            FingerprintHash: fingerprint,
            AccountId: response.AccountId,
            AccountEmail: response.AccountEmail,
            Tier: response.Tier);
        await _store.SaveAsync(tokens, cancellationToken).ConfigureAwait(false);

        _tokens = tokens;
        _tier = response.Tier;
        AuthStateChanged?.Invoke(this, EventArgs.Empty);
        return tokens;
    }

    private async Task ClearAsync(CancellationToken cancellationToken)
    {
        await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
        _tokens = null;
        _tier = Tier.Free;
        AuthStateChanged?.Invoke(this, EventArgs.Empty);
    }

    private static async Task AnswerBrowserAsync(HttpListenerResponse response, string message)
    {
        var body = Encoding.UTF8.GetBytes($"<!doctype html><html><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
        response.Close();
    }

    private static int FreeLoopbackPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Hands the URL to the platform's default browser.</summary>
    private static void OpenInBrowser(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
