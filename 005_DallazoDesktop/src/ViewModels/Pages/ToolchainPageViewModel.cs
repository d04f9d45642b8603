/*
 * Lists the tools the probe reports, one row per tool, filtered by category tab, and separately
 * checks whether a Docker engine answers. Apply rebuilds every row from a snapshot: PHP first,
 * then one row per ToolKind in enum order, then Apache and Nginx. VisibleTools is then refilled
 * with the rows of SelectedCategory. Snapshots come from ScanAsync or from the probe's Updated
 * event posted to the UI thread. The Docker check keeps its own flags, so a scan and a Docker
 * probe can run at the same time.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Containers;
using Dallazo.Core.Models;
using Dallazo.Desktop.Localization;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// The Toolchains page (opened from Utilities): every tool Dallazo looks for, by category, with
/// what <see cref="IToolchainProbe"/> found of it, and whether the Docker engine answers. The first
/// scan and Docker check start when the page is first built; Rescan probes the machine again.
/// </summary>
public sealed partial class ToolchainPageViewModel : ViewModelBase
{
    private readonly IToolchainProbe _probe;
    private readonly IDockerClient _docker;
    private readonly IDockerSocketProvider _dockerSockets;
    private readonly ILogger<ToolchainPageViewModel> _logger;
    /// <summary>
    /// Holds the rows of every category. VisibleTools is a filtered copy, refilled after each Apply
    /// and each category switch.
    /// </summary>
    private readonly List<ToolRowViewModel> _rows = new();

    [ObservableProperty] private string? _scanSummary;

    [ObservableProperty] private ToolCategory _selectedCategory = ToolCategory.Language;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDockerCard))]
    private bool _hasScanned;

    [ObservableProperty] private bool _isScanning;

    [ObservableProperty] private bool _isDockerChecked;
    [ObservableProperty] private bool _isDockerReachable;
    [ObservableProperty] private bool _isDockerProbing;
    [ObservableProperty] private string? _dockerVersion;
    [ObservableProperty] private string? _dockerError;
    [ObservableProperty] private string? _dockerEndpoint;

    public ToolchainPageViewModel(
        IToolchainProbe probe,
        IDockerClient docker,
        IDockerSocketProvider dockerSockets,
        ILogger<ToolchainPageViewModel> logger)
    {
        _probe = probe;
        _docker = docker;
        _dockerSockets = dockerSockets;
        _logger = logger;

        // Scans started elsewhere (a project editor's runtime picker) refresh this page too.
        _probe.Updated += (_, snapshot) => Dispatcher.UIThread.Post(() => Apply(snapshot));
        // The first scan uses EnsureProbedAsync, while Rescan calls RefreshAsync on the probe.
        _ = ScanAsync(refresh: false);
        _ = RefreshDockerAsync();
    }

    public IReadOnlyList<ToolCategory> Categories { get; } = Enum.GetValues<ToolCategory>();

    /// <summary>The rows of <see cref="SelectedCategory"/>.</summary>
    public ObservableCollection<ToolRowViewModel> VisibleTools { get; } = new();

    /// <summary>The Docker card shows under the list once the first scan is done.</summary>
    public bool ShowDockerCard => HasScanned;

    /// <summary>
    /// Switching tabs only refilters _rows and probes nothing.
    /// </summary>
    partial void OnSelectedCategoryChanged(ToolCategory value) => FillVisibleTools();

    [RelayCommand]
    private Task RefreshAsync() => ScanAsync(refresh: true);

    private async Task ScanAsync(bool refresh)
    {
        // A second call during a scan returns at once and is not queued. Snapshots from the
        // Updated event are applied even while a scan runs.
        if (IsScanning) return;
        IsScanning = true;
        try
        {
            var snapshot = refresh
                ? await _probe.RefreshAsync()
                : await _probe.EnsureProbedAsync();
            Apply(snapshot);
        }
        catch (Exception ex)
        {
            // After a failure the rows and summary from the last applied snapshot remain.
            _logger.LogWarning(ex, "Toolchain scan failed");
        }
        finally
        {
            IsScanning = false;
        }
    }

    [RelayCommand]
    private async Task RefreshDockerAsync()
    {
        if (IsDockerProbing) return;
        IsDockerProbing = true;
        // Cleared while probing and set again in finally, even when the check throws, so the card
        // can show DockerError.
        IsDockerChecked = false;
        // The endpoint shown is the one the client tries first (DOCKER_HOST when set).
        DockerEndpoint = _dockerSockets.GetCandidates().FirstOrDefault() is { } endpoint ? Describe(endpoint) : null;
        try
        {
            var reachable = await _docker.IsAvailableAsync();
            // The version is only asked for when the engine answered.
            var version = reachable ? await _docker.GetVersionAsync() : null;
            IsDockerReachable = reachable;
            // Version v with ApiVersion a gives "Docker Engine v · API a". Without an ApiVersion
            // the suffix is dropped, and without a Version the text is null.
            DockerVersion = version?.Version is { } v ? $"Docker Engine {v}" + (version.ApiVersion is { } api ? $" · API {api}" : string.Empty) : null;
            DockerError = reachable ? null : "No Docker endpoint accepted a connection.";
        }
        catch (Exception ex)
        {
            IsDockerReachable = false;
            DockerError = ex.Message;
        }
        finally
        {
            IsDockerChecked = true;
            IsDockerProbing = false;
        }
    }

    private void Apply(ToolchainSnapshot snapshot)
    {
        _rows.Clear();
        // A PHP that was not found still gets a row, with null fields, so it counts toward the
        // total in the summary.
        _rows.Add(snapshot.Php is { } php
            ? new ToolRowViewModel(ToolCategory.Language, "PHP", php.Executable, php.Version, php.Source)
            : new ToolRowViewModel(ToolCategory.Language, "PHP", null, null, null));
        foreach (var kind in Enum.GetValues<ToolKind>())
        {
            // A kind missing from the snapshot gets an empty row. If a kind appears twice, only
            // the first entry is used.
            var tool = snapshot.Tools.FirstOrDefault(t => t.Kind == kind);
            // kind.Category() decides which tab the row appears under.
            _rows.Add(new ToolRowViewModel(kind.Category(), NameOf(kind), tool?.Executable, tool?.Version, tool?.Source));
        }
        _rows.Add(snapshot.Apache is { } apache
            ? new ToolRowViewModel(ToolCategory.WebServer, "Apache", apache.Executable, apache.Version, apache.Source)
            : new ToolRowViewModel(ToolCategory.WebServer, "Apache", null, null, null));
        _rows.Add(snapshot.Nginx is { } nginx
            ? new ToolRowViewModel(ToolCategory.WebServer, "Nginx", nginx.Executable, nginx.Version, nginx.Source)
            : new ToolRowViewModel(ToolCategory.WebServer, "Nginx", null, null, null));

        // The arguments are the detected count, the total row count and the probe time as local
        // HH:mm, for example 7, 15 and 14:05.
        ScanSummary = string.Format(CultureInfo.CurrentCulture, Loc.Get("Toolchain_ScanSummaryFmt"),
            _rows.Count(r => r.IsDetected), _rows.Count, snapshot.ProbedAt.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture));
        // The list is filled before HasScanned turns true, so the Docker card appears together
        // with the rows.
        FillVisibleTools();
        HasScanned = true;
    }

    private void FillVisibleTools()
    {
        VisibleTools.Clear();
        foreach (var row in _rows.Where(r => r.Category == SelectedCategory))
            VisibleTools.Add(row);
    }

    /// <summary>
    /// Unix sockets and named pipes get their own scheme, and any other kind is shown as tcp.
    /// </summary>
    private static string Describe(DockerEndpoint endpoint) => endpoint.Kind switch
    {
        DockerEndpointKind.UnixSocket => "unix://" + endpoint.Address,
        DockerEndpointKind.NamedPipe => "npipe:////./pipe/" + endpoint.Address,
        _ => "tcp://" + endpoint.Address,
    };

    /// <summary>
    /// The listed kinds get display spellings, and any other kind shows its enum member name.
    /// </summary>
    private static string NameOf(ToolKind kind) => kind switch
    {
        ToolKind.NodeJs => "Node.js",
        ToolKind.DotnetSdk => ".NET SDK",
        ToolKind.Postgres => "PostgreSQL",
        ToolKind.MongoDb => "MongoDB",
        ToolKind.Sqlite => "SQLite",
        ToolKind.Npm => "npm",
        ToolKind.Pnpm => "pnpm",
        ToolKind.Pip => "pip",
        _ => kind.ToString(),
    };
}
