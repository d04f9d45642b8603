namespace Dallazo.Core.Models;

/// <summary>
/// User-controllable preferences persisted to <c>%APPDATA%/Dallazo/settings.json</c>.
/// </summary>
public sealed record AppSettings(
    ThemeMode Theme,
    ShellKind PreferredShell,
    string? GitBashOverride,
    TimeSpan MonitoringInterval,
    bool MinimizeToTray,
    AccentTint AccentTint = AccentTint.Blue,
    AppLanguage Language = AppLanguage.English,
    /// <summary>When true, also show the floating embedded terminal (soloterm) after DallaZo.
    /// Default off — full-viewport docked shell is the primary UX.</summary>
    bool ShowFloatingTerminalAlongside = false,
    /// <summary>Owner override: when true, treat the user as Pro regardless of cached
    /// entitlement (for development + founder build).</summary>
    bool IsProDevOverride = false,
    /// <summary>How long project folders stay in Dallazo_Deleted before the owner can hard-clear.</summary>
    int DeletedProjectRetentionDays = 10,
    /// <summary>Workspace nav uses icons only (labels in a tooltip).</summary>
    bool IsSidebarCollapsed = false,
    /// <summary>
    /// GET URL for the update manifest (see <c>update-manifest.json.example</c>).
    /// </summary>
    string UpdateManifestUrl = "https://updates.example/releases/latest.json",
    /// <summary>When false, skip automatic checks (user can still use Check now).</summary>
    bool AutoUpdateCheckEnabled = true,
    /// <summary>GPU % row on the floating overlay (NVML / Windows WMI).</summary>
    bool ShowGpuStats = false,
    /// <summary>MSI Afterburner strip vs compact prototype grid.</summary>
    GamingOverlayStyle GamingOverlayStyle = GamingOverlayStyle.Afterburner,
    /// <summary>Full-panel opacity 10–100% (50% = see-through). Default 10.</summary>
    int GamingOverlayOpacity = 10,
    /// <summary>Whole control scale (text, sparklines, icons) 50–150%; Lift resizes border.</summary>
    int OverlayFontScalePercent = 100,
    /// <summary>Show FPS row on overlay when a capture target is active.</summary>
    bool GamingOverlayShowFps = true)
{
    /// <summary>
    /// Every argument is passed explicitly here, so the parameter defaults above are not used.
    /// Changing a default means editing both places, or new instances and Default will disagree.
    /// Theme, PreferredShell, MonitoringInterval and MinimizeToTray have no parameter default, so
    /// this is their only first-run value; the monitoring interval starts at one second. Each read
    /// of this property builds a new instance.
    /// </summary>
    public static AppSettings Default => new(
        ThemeMode.Dark,
        ShellKind.Default,
        GitBashOverride: null,
        MonitoringInterval: TimeSpan.FromSeconds(1),
        MinimizeToTray: false,
        AccentTint: AccentTint.Blue,
        Language: AppLanguage.English,
        ShowFloatingTerminalAlongside: false,
        IsProDevOverride: false,
        DeletedProjectRetentionDays: 10,
        IsSidebarCollapsed: false,
        UpdateManifestUrl: "https://updates.example/releases/latest.json",
        AutoUpdateCheckEnabled: true,
        ShowGpuStats: false,
        GamingOverlayStyle: GamingOverlayStyle.Afterburner,
        GamingOverlayOpacity: 10,
        OverlayFontScalePercent: 100,
        GamingOverlayShowFps: true);
}
