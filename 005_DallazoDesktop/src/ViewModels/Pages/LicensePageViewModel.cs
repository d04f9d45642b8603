using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Auth;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// One feature line of a plan card; <see cref="ProofIndex"/> picks its mark (ProofSlot) and its
/// row in the comparison (ProofSection).
/// </summary>
public sealed record LicenseProofFeature(int ProofIndex, string Text, bool IsPro);

/// <summary>
/// The Licence page: who is signed in and on which plan (<see cref="IAuthService"/>,
/// <see cref="ILicenseService"/>), the Free and Pro plan cards, buying Pro (sign in through the
/// browser, then the checkout), cancelling a sign-in in flight, the account portal and signing out.
/// The plan shown is only ever what the sign-in service reported; a refused sign-in leaves Free.
/// </summary>
public sealed partial class LicensePageViewModel : ViewModelBase
{
    /// <summary>The project page the footer links to.</summary>
    private const string DallazoUxRepoUrl = "https://dallazo.example/ux";

    /// <summary>Proof-feature keys (License_Proof_N) in display order; the first ones are the Free plan's.</summary>
    private const int FreeProofCount = 4;
    private const int ProofCount = 11;

    private readonly IAuthService _auth;
    private readonly ILicenseService _license;
    private readonly ILogger<LicensePageViewModel> _logger;
    private CancellationTokenSource? _signIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancelSignIn))]
    private bool _buyInFlight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBuyError))]
    private string? _buyError;

    public LicensePageViewModel(
        IAuthService auth,
        ILicenseService license,
        IFeatureGate gate,
        ILogger<LicensePageViewModel> logger)
    {
        _auth = auth;
        _license = license;
        _logger = logger;

        LoadProofFeatures();
        // The feature lines and the other texts read through Loc follow a language switch.
        LocalizationManager.LanguageChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            LoadProofFeatures();
            OnPropertyChanged(string.Empty);
        });

        // Sign-in, sign-out and tier changes may arrive off the UI thread.
        _auth.AuthStateChanged += (_, _) => Dispatcher.UIThread.Post(RaiseAccountChanged);
        gate.Changed += (_, _) => Dispatcher.UIThread.Post(RaiseAccountChanged);
    }

    public bool UserIsPro => _license.IsPro;
    public bool UserIsFree => !_license.IsPro;
    public bool UserIsSignedIn => _auth.IsAuthenticated;
    public string UserDisplayName => _auth.AccountEmail ?? string.Empty;
    public string UserPlanDisplay => Loc.Get(UserIsPro ? "License_Pro_Name" : "License_Free_Name");

    public IReadOnlyList<LicenseProofFeature> FreeProofFeatures { get; private set; } = [];
    public IReadOnlyList<LicenseProofFeature> ProProofFeatures { get; private set; } = [];

    private void LoadProofFeatures()
    {
        var features = Enumerable.Range(0, ProofCount)
            .Select(i => new LicenseProofFeature(i, Loc.Get($"License_Proof_{i}"), i >= FreeProofCount))
            .ToList();
        FreeProofFeatures = features.Where(f => !f.IsPro).ToList();
        ProProofFeatures = features.Where(f => f.IsPro).ToList();
    }

    public string BuyButtonText => Loc.Get("License_BuyPro");
    public string BuyStatusText => Loc.Get("License_WaitingForSignIn");
    public bool CanCancelSignIn => BuyInFlight;
    public bool HasBuyError => !string.IsNullOrEmpty(BuyError);

    /// <summary>
    /// Signs in first when needed (the browser flow); a signed-in Free account then goes to the
    /// checkout. A refusal or failure is shown in <see cref="BuyError"/>.
    /// </summary>
    [RelayCommand]
    private async Task BuyProAsync()
    {
        BuyError = null;
        using var signIn = _signIn = new CancellationTokenSource();
        BuyInFlight = true;
        try
        {
            if (!_auth.IsAuthenticated)
            {
                var outcome = await _auth.SignInAsync(signIn.Token);
                if (outcome.Kind != SignInOutcomeKind.Success)
                {
                    if (outcome.Kind == SignInOutcomeKind.Failed)
                        BuyError = outcome.Message;
                    return;
                }
            }

            if (!_license.IsPro)
                OpenUrl(CloudConfig.BaseUrl + "/checkout");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Buying Pro failed");
            BuyError = ex.Message;
        }
        finally
        {
            _signIn = null;
            BuyInFlight = false;
            RaiseAccountChanged();
        }
    }

    [RelayCommand]
    private void CancelSignIn() => _signIn?.Cancel();

    [RelayCommand]
    private void OpenProPortal() => OpenUrl(CloudConfig.BaseUrl + "/portal");

    [RelayCommand]
    private async Task SignOutAsync()
    {
        await _auth.SignOutAsync();
        RaiseAccountChanged();
    }

    [RelayCommand]
    private void OpenDallazoUxRepo() => OpenUrl(DallazoUxRepoUrl);

    private void RaiseAccountChanged()
    {
        OnPropertyChanged(nameof(UserIsPro));
        OnPropertyChanged(nameof(UserIsFree));
        OnPropertyChanged(nameof(UserIsSignedIn));
        OnPropertyChanged(nameof(UserDisplayName));
        OnPropertyChanged(nameof(UserPlanDisplay));
    }

    /// <summary>Hands the URL to the platform's default browser.</summary>
    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open {Url}", url);
        }
    }
}
