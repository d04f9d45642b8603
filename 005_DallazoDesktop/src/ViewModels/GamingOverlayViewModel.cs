using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// The global overlay's readings: whole-machine CPU, GPU, VRAM and RAM from the latest
/// <see cref="GlobalMetricsSnapshot"/>, laid out as the Afterburner strip or the compact grid.
/// A reading the platform does not give shows as a dash.
/// </summary>
public sealed partial class GamingOverlayViewModel : ObservableObject
{
    private const string Missing = "—";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCompact))]
    private bool _isAfterburner = true;

    /// <summary>1.0 is the standard size; the text sizes below follow it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LabelFontSize), nameof(ValueFontSize))]
    private double _fontScale = 1.0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFpsVisible))]
    private bool _showFps = true;

    [ObservableProperty] private string _cpuText = Missing;
    [ObservableProperty] private string _cpuDetailText = string.Empty;
    [ObservableProperty] private string _gpuText = Missing;
    [ObservableProperty] private string _gpuDetailText = string.Empty;
    [ObservableProperty] private string _vramText = Missing;
    [ObservableProperty] private string _ramText = Missing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFpsVisible))]
    private string? _fpsText;

    public bool IsCompact => !IsAfterburner;

    public double LabelFontSize => 11 * FontScale;

    public double ValueFontSize => 15 * FontScale;

    /// <summary>The FPS cell shows when the setting asks for it and the platform measures frames.</summary>
    public bool IsFpsVisible => ShowFps && FpsText is not null;

    public void SetStyle(GamingOverlayStyle style) => IsAfterburner = style == GamingOverlayStyle.Afterburner;

    /// <summary>Clears every reading, so a reopened overlay never shows the values of its last showing.</summary>
    public void ResetStats()
    {
        CpuText = Missing;
        CpuDetailText = string.Empty;
        GpuText = Missing;
        GpuDetailText = string.Empty;
        VramText = Missing;
        RamText = Missing;
        FpsText = null;
    }

    public void UpdateFrom(GlobalMetricsSnapshot snapshot)
    {
        CpuText = Percent(snapshot.CpuPercent);
        CpuDetailText = Details(snapshot.CpuTempC, snapshot.CpuClockMhz, snapshot.CpuPowerW);

        // The dedicated GPU is the one a game runs on; without one, the first adapter.
        GpuMetric? gpu = snapshot.Gpus.Count == 0 ? null : snapshot.Gpus.FirstOrDefault(g => g.IsDedicated, snapshot.Gpus[0]);
        GpuText = Percent(gpu?.LoadPercent);
        GpuDetailText = gpu is { } g ? Details(g.TempC, g.CoreClockMhz, g.PowerW) : string.Empty;
        VramText = UsedOfTotal(gpu?.VramUsedBytes, gpu?.VramTotalBytes);
        RamText = UsedOfTotal(snapshot.RamUsedBytes, snapshot.RamTotalBytes);
        FpsText = snapshot.Fps is { } fps ? fps.ToString("0", CultureInfo.InvariantCulture) : null;
    }

    private static string Percent(double? value)
        => value is { } v ? v.ToString("0", CultureInfo.InvariantCulture) + "%" : Missing;

    private static string Details(double? tempC, double? clockMhz, double? powerW)
    {
        var parts = new List<string>(3);
        if (tempC is { } t) parts.Add(t.ToString("0", CultureInfo.InvariantCulture) + "°C");
        if (clockMhz is { } c) parts.Add(c.ToString("0", CultureInfo.InvariantCulture) + " MHz");
        if (powerW is { } w) parts.Add(w.ToString("0", CultureInfo.InvariantCulture) + " W");
        return string.Join("  ", parts);
    }

    private static string UsedOfTotal(long? usedBytes, long? totalBytes)
    {
        if (usedBytes is not { } used) return Missing;
        var text = Gib(used);
        return totalBytes is { } total && total > 0 ? $"{text} / {Gib(total)} GB" : text + " GB";
    }

    private static string Gib(long bytes) => (bytes / (double)(1L << 30)).ToString("0.0", CultureInfo.InvariantCulture);
}
