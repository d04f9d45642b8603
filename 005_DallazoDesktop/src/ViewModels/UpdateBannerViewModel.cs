using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Settings;
using Dallazo.Core.Updates;
using Dallazo.Desktop.Localization;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The main window's update banner: a newer release found by <see cref="IUpdateChecker"/> (at
/// start when <c>AppSettings.AutoUpdateCheckEnabled</c> is on, or by the Settings page's "Check
/// now"), downloaded with <see cref="IUpdateDownloader"/> and handed to <see cref="IInstallerLauncher"/>.
/// </summary>
public sealed partial class UpdateBannerViewModel : ViewModelBase
{
    private readonly IUpdateChecker _checker;
    private readonly IUpdateDownloader _downloader;
    private readonly IInstallerLauncher _launcher;
    private readonly SettingsService _settings;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVisible), nameof(Title))]
    private UpdateInfo? _update;

    [ObservableProperty] private bool _isDownloading;
    [ObservableProperty] private double _downloadPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public UpdateBannerViewModel(IUpdateChecker checker, IUpdateDownloader downloader, IInstallerLauncher launcher,
        SettingsService settings)
    {
        _checker = checker;
        _downloader = downloader;
        _launcher = launcher;
        _settings = settings;
    }

    public bool IsVisible => Update is not null;
    public bool HasError => !string.IsNullOrEmpty(Error);
    public string Title => string.Format(CultureInfo.CurrentCulture, Loc.Get("Update_AvailableFmt"), Update?.Version);

    /// <summary>The check at start, made only when the automatic check is on.</summary>
    public Task CheckAtStartAsync() => _settings.Current.AutoUpdateCheckEnabled ? CheckAsync() : Task.CompletedTask;

    /// <summary>
    /// One check off the UI thread; a newer release brings up the banner. Null when there is none
    /// or the check could not be made.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        var update = await Task.Run(() => _checker.CheckAsync());
        if (update is not null)
        {
            Error = null;
            Update = update;
        }
        return update;
    }

    /// <summary>Downloads the release (progress in <see cref="DownloadPercent"/>) and starts its installer.</summary>
    [RelayCommand]
    private async Task DownloadAndInstallAsync()
    {
        if (Update is not { } update)
            return;
        Error = null;
        DownloadPercent = 0;
        IsDownloading = true;
        try
        {
            var progress = new Progress<UpdateDownloadProgress>(p =>
                DownloadPercent = p.TotalBytes > 0 ? 100.0 * p.DownloadedBytes / p.TotalBytes.Value : 0);
            var result = await _downloader.DownloadAsync(update, progress);
            if (!result.Succeeded)
                Error = string.Format(CultureInfo.CurrentCulture, Loc.Get("Update_DownloadFailedFmt"), result.Error ?? result.Status.ToString());
            else if (!await _launcher.LaunchAsync(result.FilePath!))
                Error = string.Format(CultureInfo.CurrentCulture, Loc.Get("Update_LaunchFailedFmt"), result.FilePath);
        }
        finally
        {
            IsDownloading = false;
        }
    }

    [RelayCommand]
    private void Dismiss() => Update = null;
}
