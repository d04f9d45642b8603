using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Auth;

/// <summary>
/// Pro exactly when the signed-in account's tier, as the sign-in service reported it, is Pro;
/// Free otherwise. <see cref="Changed"/> fires when a sign-in state change flips the answer.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly IAuthService _auth;
    private bool _wasPro;

    public LicenseService(IAuthService auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _wasPro = IsPro;
        _auth.AuthStateChanged += OnAuthStateChanged;
    }

    public bool IsPro => _auth.IsAuthenticated && _auth.Tier == Tier.Pro;

    public event EventHandler? Changed;

    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        var isPro = IsPro;
        if (isPro == _wasPro)
        {
            return;
        }

        _wasPro = isPro;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
