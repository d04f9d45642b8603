/*
 * Turns one snapshot from ISystemInfoProvider into display strings and item lists for the page.
 * RefreshAsync runs once from the constructor without being awaited, and again on each Refresh.
 * Apply formats every field, and the Join, Mhz and Bytes helpers drop readings the snapshot leaves
 * out. If a read fails, Apply is skipped, so the fields from the last good snapshot stay on screen
 * next to ErrorMessage.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;
using Dallazo.Desktop.Services;
using Microsoft.Extensions.Logging;

namespace Dallazo.Desktop.ViewModels.Pages;

/// <summary>
/// The System information page (opened from Utilities): the machine as
/// <see cref="ISystemInfoProvider"/> describes it (OS, CPU, memory, board, GPUs, disks, displays,
/// temperatures). Read when the page is first built and on Refresh; a reading the platform does
/// not give stays empty and shows as a dash.
/// </summary>
public sealed partial class SystemInformationPageViewModel : ViewModelBase
{
    private readonly ISystemInfoProvider _provider;
    private readonly INavigationService _navigation;
    private readonly ILogger<SystemInformationPageViewModel> _logger;

    /// <summary>
    /// Set true by the first successful Apply; nothing sets it back to false.
    /// </summary>
    [ObservableProperty] private bool _hasSnapshot;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _capturedAtText;

    [ObservableProperty] private string? _osText;
    [ObservableProperty] private string? _osBuild;
    [ObservableProperty] private string? _architecture;
    [ObservableProperty] private string? _hostName;
    [ObservableProperty] private string? _uptimeText;

    [ObservableProperty] private string? _cpuModel;
    [ObservableProperty] private string? _cpuVendor;
    [ObservableProperty] private string? _coresText;
    [ObservableProperty] private string? _frequencyText;
    [ObservableProperty] private string? _cacheText;
    [ObservableProperty] private string? _virtualizationText;

    [ObservableProperty] private string? _memoryText;
    [ObservableProperty] private string? _memoryTypeText;
    [ObservableProperty] private string? _boardText;
    [ObservableProperty] private string? _biosVersion;

    [ObservableProperty] private IReadOnlyList<SystemInfoItem> _gpus = Array.Empty<SystemInfoItem>();
    [ObservableProperty] private IReadOnlyList<SystemInfoItem> _disks = Array.Empty<SystemInfoItem>();
    [ObservableProperty] private IReadOnlyList<SystemInfoItem> _displays = Array.Empty<SystemInfoItem>();
    [ObservableProperty] private IReadOnlyList<SystemInfoItem> _temperatures = Array.Empty<SystemInfoItem>();

    public SystemInformationPageViewModel(
        ISystemInfoProvider provider,
        INavigationService navigation,
        ILogger<SystemInformationPageViewModel> logger)
    {
        _provider = provider;
        _navigation = navigation;
        _logger = logger;
        _ = RefreshAsync();
    }

    /// <summary>
    /// Back always returns to the Utilities page, whichever page opened this one.
    /// </summary>
    [RelayCommand]
    private void Back() => _navigation.NavigateTo<UtilitiesPageViewModel>();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        // EndLoad runs in the finally block with the token BeginLoad returned, whether the read
        // succeeds or throws.
        var gen = BeginLoad();
        try
        {
            Apply(await _provider.GetSnapshotAsync());
            // Cleared only after Apply completes, so a good read hides an earlier error.
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the system information failed");
            ErrorMessage = ex.Message;
        }
        finally
        {
            EndLoad(gen);
        }
    }

    private void Apply(SystemInfoSnapshot s)
    {
        // OsName is used when it is non-empty, otherwise OsDescription, followed by OsVersion.
        OsText = Join(" ", s.OsName is { Length: > 0 } ? s.OsName : s.OsDescription, s.OsVersion);
        OsBuild = s.OsBuild;
        Architecture = s.Architecture;
        HostName = s.HostName;
        // Whole days are truncated: 1 day, 2 hours, 3 minutes and 4 seconds shows as "1d 2h 3m".
        UptimeText = s.Uptime is { } up ? $"{(int)up.TotalDays}d {up.Hours}h {up.Minutes}m" : null;

        CpuModel = s.CpuModel;
        CpuVendor = s.CpuVendor;
        // With 8 physical cores and 16 logical processors this reads "8 cores · 16 threads". With
        // no core count it reads "16 threads".
        CoresText = Join(" · ", s.PhysicalCores is { } cores ? $"{cores} cores" : null, $"{s.LogicalProcessors} threads");
        // A current frequency of 3400.4 and a maximum of 4800 give "3400 MHz / max 4800 MHz". With
        // only the maximum it gives "max 4800 MHz".
        FrequencyText = Join(" / ", Mhz(s.CurrentFrequencyMhz), Mhz(s.MaxFrequencyMhz) is { } max ? "max " + max : null);
        CacheText = Join(" · ", s.CpuL2CacheBytes is { } l2 ? "L2 " + Bytes(l2) : null, s.CpuL3CacheBytes is { } l3 ? "L3 " + Bytes(l3) : null);
        VirtualizationText = s.VirtualizationEnabled switch { true => "On", false => "Off", null => null };

        // With total RAM but no used figure, only the total is shown. Without a total, the line
        // stays empty.
        MemoryText = s.TotalRamBytes is { } total
            ? (s.UsedRamBytes is { } used ? $"{Bytes(used)} / {Bytes(total)}" : Bytes(total))
            : null;
        // The slot text needs RamSlotsUsed. An unknown total shows as "?", so 2 used slots read
        // "2/? slots".
        MemoryTypeText = Join(" · ", s.RamType, s.RamSpeedMhz is { } speed ? $"{speed} MHz" : null,
            s.RamSlotsUsed is { } usedSlots ? $"{usedSlots}/{s.RamSlotsTotal?.ToString(CultureInfo.InvariantCulture) ?? "?"} slots" : null);
        BoardText = Join(" ", s.BoardManufacturer, s.BoardModel);
        BiosVersion = s.BiosVersion;

        Gpus = s.Gpus.Select(g => new SystemInfoItem(g.Name,
            Join(" · ", g.DedicatedVramBytes is { } vram ? Bytes(vram) + " VRAM" : null, g.DriverVersion))).ToList();
        Disks = s.Disks.Select(d => new SystemInfoItem(d.Name,
            Join(" · ", $"{Bytes(d.UsedBytes)} / {Bytes(d.TotalBytes)}", d.FileSystem,
                d.IsSolidState switch { true => "SSD", false => "HDD", null => null }))).ToList();
        Displays = s.Displays.Select(d => new SystemInfoItem(d.Name,
            Join(" · ", d.CurrentWidth is { } w && d.CurrentHeight is { } h ? $"{w}×{h}" : null,
                d.CurrentRefreshHz is { } hz ? $"{hz} Hz" : null))).ToList();
        Temperatures = s.Temperatures.Select(t => new SystemInfoItem(t.Name,
            t.Celsius.ToString("0", CultureInfo.InvariantCulture) + " °C")).ToList();

        CapturedAtText = s.CapturedAt.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture);
        HasSnapshot = true;
    }

    private static string? Join(string separator, params string?[] parts)
    {
        // Null, empty and whitespace-only parts are skipped. If none remain the result is null,
        // not an empty string.
        var present = parts.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return present.Count == 0 ? null : string.Join(separator, present);
    }

    private static string? Mhz(double? mhz) => mhz is { } v ? v.ToString("0", CultureInfo.InvariantCulture) + " MHz" : null;

    /// <summary>
    /// The cut-off is 2^30 bytes with binary units. 1.5 × 2^30 gives "1.5 GB", and 2^29 gives "512
    /// MB".
    /// </summary>
    private static string Bytes(long bytes) => bytes >= 1L << 30
        ? (bytes / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture) + " GB"
        : (bytes / (double)(1L << 20)).ToString("0", CultureInfo.InvariantCulture) + " MB";
}

/// <summary>One entry of a list on the System information page (a GPU, a disk, a display, a sensor).</summary>
public sealed record SystemInfoItem(string Name, string? Detail);
