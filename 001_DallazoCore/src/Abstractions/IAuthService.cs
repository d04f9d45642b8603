using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

/// <summary>
/// Owns sign-in state and the tier. RestoreFromStoreAsync runs once at boot, before the other
/// members are relied on; IsRestored reports whether that has happened.
/// </summary>
public interface IAuthService
{
    /// <summary>True after <see cref="RestoreFromStoreAsync"/> has run; one-shot per process.</summary>
    bool IsRestored { get; }

    /// <summary>True when an in-memory or persisted seat is available.</summary>
    bool IsAuthenticated { get; }

    /// <summary>Currently effective tier — Pro or Free.</summary>
    Tier Tier { get; }

    /// <summary>Seat identity reported by the server at claim time.</summary>
    string? AccountEmail { get; }

    /// <summary>
    /// Most recent access token, if any. Surfaced for the Settings → Account diagnostic row;
    /// the update-check pipeline reads it directly through the host's in-process services.
    /// </summary>
    string? CurrentAccessToken { get; }

    /// <summary>
    /// Raised when the sign-in or tier state changes, for example after sign-in, sign-out or
    /// restore, so listeners should reread the properties.
    /// </summary>
    event EventHandler? AuthStateChanged;

    /// <summary>
    /// Reads in-memory tokens (populated by <see cref="SignInAsync"/> or by the host's webview
    /// handoff via TokenStore), rehydrates the local claim if both tokens are present, then fires
    /// the silent-update check. No browser, no loopback bind. Called once at app boot.
    /// </summary>
    Task RestoreFromStoreAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the host's sign-in / account-management dialog. On success stores the resulting
    /// tokens through the host's <see cref="ITokenStore"/> and updates <see cref="Tier"/>.
    /// </summary>
    Task<SignInOutcome> SignInAsync(CancellationToken cancellationToken = default);

    /// <summary>Clears tokens from the secure store and flips the in-memory state to free.</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Hit the refresh endpoint with the stored refresh token and rotate the access token.
    /// Used by the update-channel resolver so the manifest it pulls carries a fresh token.
    /// </summary>
    Task<bool> RefreshAccessTokenAsync(CancellationToken cancellationToken = default);
}
