using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Git;
using Dallazo.Core.Models;
using Dallazo.Desktop.Services;
using Dallazo.Desktop.ViewModels.Pages;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels;

public sealed partial class ProjectSettingsViewModel : ViewModelBase
{
    private const int MaxMemoryMb = 32768;

    private readonly IProjectSettingsService _service;
    private readonly IElevationService _elevation;
    private readonly IFeatureGate _gate;
    private readonly INavigationService _navigation;
    private readonly IProjectInspector _inspector;
    private readonly IRuntimeVersionProbe _runtimeProbe;
    private readonly ILogger<ProjectSettingsViewModel> _logger;
    private Project? _project;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private CpuCoreOption? _selectedCpuCores;

    [ObservableProperty]
    private string _projectName = string.Empty;

    [ObservableProperty]
    private double _memoryMb;

    [ObservableProperty]
    private bool _allowInternet = true;

    [ObservableProperty]
    private bool _isFloatingEnabled = true;

    [ObservableProperty]
    private bool _includeGpu;

    /// <summary>Include GPU memory attributable to this project.</summary>
    [ObservableProperty]
    private bool _scoreGpuUsage;

    /// <summary>Include per-process GPU adapter RAM (committed GPU) in the project's score.</summary>
    [ObservableProperty]
    private bool _scoreGpuVram = true;

    /// <summary>
    /// Count the "Private memory" category in the project's memory score. Off by default.
    /// </summary>
    [ObservableProperty]
    private bool _scorePrivateMemory;

    /// <summary>
    /// Installed interpreters/runtimes found for this project's language.
    /// Populated asynchronously after Load.
    /// </summary>
    public ObservableCollection<RuntimeOptionVm> RuntimeVersions { get; } = new();

    /// <summary>Display name of the probed language for the picker header.</summary>
    [ObservableProperty]
    private string _runtimeKindLabel = string.Empty;

    /// <summary>The version picked in the runtime dropdown.</summary>
    [ObservableProperty]
    private RuntimeOptionVm? _selectedRuntimeVersion;

    /// <summary>True while the async runtime probe is in flight.</summary>
    [ObservableProperty]
    private bool _isProbingRuntimes;

    /// <summary>True once probing finished and the picker has been populated.</summary>
    [ObservableProperty]
    private bool _hasRuntimeChoices;

    private RuntimeKind? _detectedRuntimeKind;
    private RuntimeSelection? _pendingRuntimePin;

    /// <summary>The Git implementation used for this project.</summary>
    [ObservableProperty]
    private GitClientOption _selectedGitClient;

    /// <summary>Available Git clients, in display order.</summary>
    public IReadOnlyList<GitClientOption> GitClientOptions { get; } = new[]
    {
        new GitClientOption(GitClient.Default, "System Git", "Uses whatever `git` is on your PATH. Works with Windows Credential Manager auth."),
        new GitClientOption(GitClient.GitHubDesktop, "GitHub Desktop", "Uses GitHub Desktop's bundled `git`. Picks up GitHub Desktop's signed-in account for private repos."),
    };

    /// <summary>The "GitHub Desktop" option only makes sense when its `git` exists on this machine.</summary>
    public bool IsGitHubDesktopAvailable { get; } = !string.IsNullOrEmpty(GitCliService.TryFindGitHubDesktopGit());

    /// <summary>
    /// How often to take an automatic snapshot while this project runs, in seconds.
    /// Loaded per-project; clamped 1-600 s (60 = ~1,440/day).
    /// </summary>
    [ObservableProperty]
    private int _intervalSnapshotSeconds = 60;

    /// <summary>«60 s · ~1,440 rows / 24 h» - how fast a single project grows the DB at this cadence.</summary>
    public string IntervalSnapshotSecondsLabel =>
        $"{IntervalSnapshotSeconds} s · ~{86_400 / Math.Max(1, IntervalSnapshotSeconds):#,##0} rows / 24 h";

    [ObservableProperty]
    private bool _isMemoryUnlimited;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _warningMessage;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private bool _isElevated;

    [ObservableProperty]
    private bool _canRequestElevation;

    /// <summary>
    /// The elevation hint shows only when a memory cap is set, the process is not elevated, and
    /// elevation can be requested.
    /// </summary>
    public bool MemoryCapNeedsElevation => !IsMemoryUnlimited && !IsElevated && CanRequestElevation;

    public int MaxMemoryMbValue => MaxMemoryMb;

    public ProjectSettingsViewModel(
        IProjectSettingsService service,
        IElevationService elevation,
        IFeatureGate gate,
        INavigationService navigation,
        IProjectInspector inspector,
        IRuntimeVersionProbe runtimeProbe,
        ILogger<ProjectSettingsViewModel> logger)
    {
        _service = service;
        _elevation = elevation;
        _gate = gate;
        _navigation = navigation;
        _inspector = inspector;
        _runtimeProbe = runtimeProbe;
        _logger = logger;
        // Elevation state is read once here. The backing fields are assigned directly, so no
        // change notifications fire during construction.
        _isElevated = elevation.IsElevated;
        _canRequestElevation = elevation.CanRequestElevation;
        _gate.Changed += OnGateChanged;

        // Only offer core-count options the machine actually has.
        var procs = Environment.ProcessorCount;
        var options = new List<CpuCoreOption> { new(null, "Auto (system default)") };
        foreach (var count in new[] { 1, 2, 4, 8 })
        {
            // The comparison is strict, so a cap equal to the processor count is never offered. On
            // an 8-processor machine the list is Auto, 1, 2 and 4.
            if (count < procs)
                options.Add(new CpuCoreOption(count, $"{count} core{(count == 1 ? string.Empty : "s")}"));
        }

        CpuCoreOptions = options;
        // Auto, with a null core count, is always first and is the default.
        _selectedCpuCores = CpuCoreOptions[0];
        _selectedGitClient = GitClientOptions[0];
    }

    public IReadOnlyList<CpuCoreOption> CpuCoreOptions { get; }

    /// <summary>
    /// Tab 0 is resource limits and tab 1 is project settings.
    /// </summary>
    public bool IsResourceLimitsTabSelected => SelectedTabIndex == 0;

    public bool IsProjectSettingsTabSelected => SelectedTabIndex == 1;

    partial void OnSelectedTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsResourceLimitsTabSelected));
        OnPropertyChanged(nameof(IsProjectSettingsTabSelected));
    }

    public string MemoryLabel => IsMemoryUnlimited ? "Unlimited" : FormatMb(MemoryMb);

    partial void OnMemoryMbChanged(double value) => OnPropertyChanged(nameof(MemoryLabel));

    /// <summary>
    /// MemoryLabel and MemoryCapNeedsElevation depend on this flag, so both need their own
    /// notifications.
    /// </summary>
    partial void OnIsMemoryUnlimitedChanged(bool value)
    {
        OnPropertyChanged(nameof(MemoryLabel));
        OnPropertyChanged(nameof(MemoryCapNeedsElevation));
    }

    /// <summary>
    /// The label is rows per day, 86,400 divided by the interval using integer division: 60 s gives
    /// 1,440 and 7 s gives 12,342. Math.Max keeps a zero interval from dividing by zero.
    /// </summary>
    partial void OnIntervalSnapshotSecondsChanged(int value) =>
        OnPropertyChanged(nameof(IntervalSnapshotSecondsLabel));

    partial void OnIsElevatedChanged(bool value) => OnPropertyChanged(nameof(MemoryCapNeedsElevation));

    /// <summary>
    /// Derives the project's runtime from tech detection (falling back to the pinned kind),
    /// finds its installs and fills the runtime picker, reselecting the pinned install if any.
    /// </summary>
    private async Task DetectAndProbeRuntimeAsync(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            // Nothing has been awaited yet, so this still runs on the caller's thread.
            ClearRuntimePicker();
            return;
        }

        // The pinned kind is only a fallback. A technology that maps to a runtime kind wins, and
        // an unmapped one keeps the pin's kind.
        var kind = _pendingRuntimePin?.Kind;
        try
        {
            // ConfigureAwait(false) lets the rest of this method run off the UI thread. That is
            // why every later change to bound state goes through Dispatcher.UIThread.
            var primary = (await _inspector.InspectAsync(directory).ConfigureAwait(false)).Primary;
            if (primary is not null) kind = MapToRuntimeKind(primary.Kind) ?? kind;
        }
        catch { /* inspection is a nicety here - never block the page on it */ }

        if (kind is not { } runtimeKind)
        {
            await Dispatcher.UIThread.InvokeAsync(ClearRuntimePicker);
            return;
        }

        _detectedRuntimeKind = runtimeKind;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsProbingRuntimes = true;
            RuntimeKindLabel = RuntimeOptionVm.KindLabel(runtimeKind);
        });

        IReadOnlyList<RuntimeInstall> installs;
        // A failed discovery leaves only the Default row.
        try { installs = await _runtimeProbe.DiscoverAsync(runtimeKind).ConfigureAwait(false); }
        catch { installs = Array.Empty<RuntimeInstall>(); /* discovery failure ⇒ Default row only */ }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            RuntimeVersions.Clear();
            // Default is always at index 0, and the fallback selection below relies on that.
            RuntimeVersions.Add(RuntimeOptionVm.Default());
            foreach (var install in installs)
                RuntimeVersions.Add(RuntimeOptionVm.FromInstall(install));

            RuntimeOptionVm? selected = null;
            var pin = _pendingRuntimePin;
            // The pin is only reapplied when its kind matches the detected kind. Otherwise the
            // picker lands on Default.
            if (pin is not null && pin.Kind == runtimeKind)
            {
                // Paths are compared case-insensitively, the same way the browse command below
                // does it, so one install is never listed twice.
                selected = RuntimeVersions.FirstOrDefault(o => o.Selection is { } s
                    && string.Equals(s.ExecutablePath, pin.ExecutablePath, StringComparison.OrdinalIgnoreCase));
                if (selected is null)
                {
                    // Pinned install no longer enumerated (uninstalled, or a manual pin outside the
                    // recognized locations) - keep it selectable, flagged if it no longer resolves.
                    selected = RuntimeOptionVm.FromSelection(pin, stale: !pin.IsResolvable());
                    RuntimeVersions.Add(selected);
                }
            }

            SelectedRuntimeVersion = selected ?? RuntimeVersions[0];
            // Save only reads the picker's selection once this is true.
            HasRuntimeChoices = true;
            IsProbingRuntimes = false;
        });
    }

    private void ClearRuntimePicker()
    {
        _detectedRuntimeKind = null;
        RuntimeVersions.Clear();
        SelectedRuntimeVersion = null;
        HasRuntimeChoices = false;
        IsProbingRuntimes = false;
        RuntimeKindLabel = string.Empty;
    }

    /// <summary>"Can't find the interpreter yourself?" - native file dialog. Whatever is picked
    /// still goes through the same probe, so a file that isn't a real runtime is rejected with a
    /// plain explanation.</summary>
    [RelayCommand]
    private async Task BrowseRuntimePathAsync()
    {
        // Browsing needs a detected kind, because the file is probed as that runtime.
        if (_detectedRuntimeKind is not { } kind) return;
        var window = MainWindow();
        if (window is null) return;

        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose the " + RuntimeOptionVm.KindLabel(kind) + " executable",
            AllowMultiple = false,
            FileTypeFilter = OperatingSystem.IsWindows()
                ? new[] { new FilePickerFileType("Executable") { Patterns = new[] { "*.exe" } }, FilePickerFileTypes.All }
                : null,
        });
        // Nothing is done if the picker is cancelled or the file has no local path.
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path)) return;

        // This is the same flag the background probe sets, so the picker shows one busy state for
        // either source.
        IsProbingRuntimes = true;
        WarningMessage = null;
        try
        {
            // There is no ConfigureAwait here, so the continuation returns to the UI thread and
            // the collection can be edited directly.
            var install = await _runtimeProbe.ProbeExecutableAsync(kind, path);
            if (install is null)
            {
                WarningMessage = "That file couldn't be used as a runtime. Pick the interpreter executable (e.g. php.exe, node.exe, python.exe).";
                return;
            }

            // A file that is already listed is selected rather than added again.
            var existing = RuntimeVersions.FirstOrDefault(o => o.Selection is { } s
                && string.Equals(s.ExecutablePath, install.ExecutablePath, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                SelectedRuntimeVersion = existing;
            }
            else
            {
                var option = RuntimeOptionVm.FromInstall(install);
                RuntimeVersions.Add(option);
                SelectedRuntimeVersion = option;
            }
        }
        finally
        {
            IsProbingRuntimes = false;
        }
    }

    private static Window? MainWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    /// <summary>
    /// Maps the detected technology to the language whose interpreters the runtime picker
    /// enumerates (JavaScript and TypeScript projects are detected as Node.js; Maven and Gradle
    /// both resolve to Java).
    /// </summary>
    private static RuntimeKind? MapToRuntimeKind(TechnologyKind kind) => kind switch
    {
        TechnologyKind.NodeJs => RuntimeKind.Node,
        TechnologyKind.Python => RuntimeKind.Python,
        TechnologyKind.JavaMaven or TechnologyKind.JavaGradle => RuntimeKind.Java,
        TechnologyKind.Php => RuntimeKind.Php,
        TechnologyKind.DotNet => RuntimeKind.DotNet,
        TechnologyKind.Ruby => RuntimeKind.Ruby,
        _ => null,
    };

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_project is null) return;
        try
        {
            IsSaving = true;
            StatusMessage = null;
            WarningMessage = null;

            var cores = SelectedCpuCores?.Cores;
            // Math.Round yields a double, so the cast to long comes before the multiply and the
            // byte count is computed in 64-bit: 1536.4 MB rounds to 1536 and becomes 1,610,612,736
            // bytes, and 32768 MB becomes 34,359,738,368, past the int range. Values under 64 MB
            // are raised to 64.
            var memoryBytes = IsMemoryUnlimited
                ? (long?)null
                : (long)Math.Max(64, Math.Round(MemoryMb)) * 1024L * 1024L;

            // The record copy replaces _project before the service call. If the save throws,
            // _project keeps the edited values and a retry sends them again.
            _project = _project with
            {
                IsFloatingEnabled = IsFloatingEnabled,
                IncludeGpu = IncludeGpu,
                ScoreGpuVram = ScoreGpuVram,
                ScoreGpuUsage = ScoreGpuUsage,
                ScorePrivateMemory = ScorePrivateMemory,
                GitClient = SelectedGitClient?.Value ?? GitClient.Default,
                IntervalSnapshotSeconds = Math.Clamp(IntervalSnapshotSeconds, 1, 600),
                // Saving before detection+probe completes (HasRuntimeChoices is still false)
                // keeps whatever's on the project until the picker is populated.
                Runtime = HasRuntimeChoices ? SelectedRuntimeVersion?.Selection : _project.Runtime,
            };

            var settings = new ProjectRuntimeSettings(cores, memoryBytes, AllowInternet);
            var result = await _service.SaveAsync(_project, settings);

            var live = result.LiveResult;
            if (live?.HasWarning == true)
            {
                // Only one warning is shown, checked in this order: caps failed to apply, then
                // memory enforcement skipped, then firewall unavailable.
                if (!live.ThrottlingApplied || live.ThrottlingError is not null)
                {
                    WarningMessage = "Resource caps could not be applied to the running session: " +
                        (live.ThrottlingError ?? "unknown error");
                }
                else if (live.WorkingSetEnforcementSkipped)
                {
                    WarningMessage = "Memory cap not enforced: Dallazo needs administrator privileges to install Job Object " +
                        "working-set limits. CPU cores are still enforced. Click \"Restart as administrator\" below " +
                        "to enable memory enforcement.";
                }
                else if (live.NetworkState == NetworkBlockState.SoftBlocked)
                {
                    WarningMessage = "Outbound firewall rule not active — requires Pro tier or administrator rights. " +
                        "Network is marked as blocked at the application layer only.";
                }
            }

            // The dialog closes with the saved project unless a warning was just set, which stays visible.
            if (WarningMessage is null)
                CloseRequested?.Invoke(this, result.Project);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Saving project settings failed");
            // On failure the dialog stays open and shows the exception text.
            WarningMessage = ex.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private async Task RestartAsAdminAsync()
    {
        try
        {
            var launched = await _elevation.RestartElevatedAsync();
            // The app exits only if a new process was launched and this one is not already
            // elevated. Anything unsaved in the dialog is lost when it exits.
            if (launched && !_elevation.IsElevated)
            {
                Environment.Exit(0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Restart-as-admin failed");
            WarningMessage = "Could not relaunch Dallazo as administrator: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, null);

    public event EventHandler<Project?>? CloseRequested;

    /// <summary>Populates the dialog from an existing project.</summary>
    public void Load(Project project)
    {
        ArgumentNullException.ThrowIfNull(project);
        _project = project;
        ProjectName = project.Name;

        var throttling = project.Throttling;
        SelectedCpuCores = CpuCoreOptions.FirstOrDefault(o => o.Cores == throttling?.CpuCores)
                           ?? CpuCoreOptions[0];

        if (throttling?.MemoryBytes is { } bytes && bytes > 0)
        {
            // Saved bytes are shown in MB, clamped to 64..32768. 536,870,912 bytes shows as 512,
            // and anything above 32 GB shows as 32768, which is what a later save writes back.
            MemoryMb = Math.Min(MaxMemoryMb, Math.Max(64, bytes / (1024.0 * 1024.0)));
            IsMemoryUnlimited = false;
        }
        else
        {
            // Zero, negative or missing bytes all mean unlimited. 1024 is only the value shown if
            // the user turns the cap on.
            MemoryMb = 1024.0;
            IsMemoryUnlimited = true;
        }

        // Without the firewall network block the toggle is inert and internet stays allowed.
        AllowInternet = _gate.CanUseFirewallNetworkBlock ? project.AllowInternet : true;
        IsFloatingEnabled = project.IsFloatingEnabled;
        IncludeGpu = project.IncludeGpu;
        ScoreGpuVram = project.ScoreGpuVram;
        ScoreGpuUsage = project.ScoreGpuUsage;
        ScorePrivateMemory = project.ScorePrivateMemory;
        IntervalSnapshotSeconds = Math.Clamp(project.IntervalSnapshotSeconds, 1, 600);

        // A saved GitHub-Desktop preference silently falls back to System if GitHub Desktop was
        // since uninstalled — otherwise the combobox would show a blank/orphaned value.
        var savedClient = project.GitClient == GitClient.GitHubDesktop && !IsGitHubDesktopAvailable
            ? GitClient.Default
            : project.GitClient;
        // A value with no matching option falls back to the first option, System Git.
        SelectedGitClient = GitClientOptions.FirstOrDefault(o => o.Value == savedClient) ?? GitClientOptions[0];

        // The pin rides into the probe's async window so a slow-to-hydrate install list still
        // reselects the user's pin instead of jumping back to Default.
        _pendingRuntimePin = project.Runtime;
        // This clears the previous kind, so browsing is disabled until the new detection finishes.
        // It leaves _pendingRuntimePin alone, and the probe needs that pin.
        ClearRuntimePicker();
        // Fire-and-forget so the dialog becomes visible immediately — the dropdown populates
        // once probing completes.
        _ = DetectAndProbeRuntimeAsync(project.Directory);

        StatusMessage = null;
        WarningMessage = null;
    }

    public bool CanUseFirewallNetworkBlock => _gate.CanUseFirewallNetworkBlock;

    public string? ToggleTooltip => _gate.CanUseFirewallNetworkBlock ? null : "Outbound blocking requires Pro. Upgrade to enable this toggle.";

    [RelayCommand]
    private void Upgrade()
    {
        CloseRequested?.Invoke(this, null);
        _navigation.NavigateTo<LicensePageViewModel>();
    }

    public void Cleanup()
    {
        // This must be called when the dialog closes, or the gate's Changed event keeps this view
        // model referenced.
        _gate.Changed -= OnGateChanged;
    }

    private void OnGateChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(CanUseFirewallNetworkBlock));
        OnPropertyChanged(nameof(ToggleTooltip));
        // Losing firewall access forces internet back on, the same rule Load applies.
        if (!_gate.CanUseFirewallNetworkBlock && !AllowInternet)
            AllowInternet = true;
    }

    private static string FormatMb(double mb)
    {
        // 1024 MB and above are shown as GB with up to two decimals, so 1536 gives "1.5 GB". Below
        // that the value is rounded MB, so 1000 gives "1000 MB".
        return mb >= 1024 ? $"{mb / 1024:0.##} GB" : $"{Math.Round(mb)} MB";
    }
}
