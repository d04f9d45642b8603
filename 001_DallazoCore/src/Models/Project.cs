namespace Dallazo.Core.Models;

/// <summary>
/// A user-defined working directory whose tasks (either auto-spawned or
/// arbitrary, depending on the worker shell) are grouped together for bulk
/// control. The launch command, when supplied - may differ per task.
/// </summary>
public sealed record Project(
    /// <summary>Stable identifier across schema versions.</summary>
    Guid Id,
    /// <summary>Project display name (auto-suffixed with "(N)" on conflict).</summary>
    string Name,
    /// <summary>Absolute path on disk the project's launches will run inside.</summary>
    string Directory,
    /// <summary>Command line used to spawn a fresh task. Empty when the user only wants to attach.</summary>
    string LaunchCommand,
    /// <summary>Shell used by the worker.</summary>
    ShellKind Shell,
    /// <summary>Extra environment variables the worker injects on spawn.</summary>
    IReadOnlyDictionary<string, string> EnvironmentOverrides,
    /// <summary>Throttling profile applied to all tasks in this project.</summary>
    ThrottlingProfile Throttling,
    /// <summary>Optional free-form notes - survives migrations untouched.</summary>
    string? Notes,
    /// <summary>First creation timestamp.</summary>
    DateTimeOffset CreatedAt,
    /// <summary>Most recent edit timestamp.</summary>
    DateTimeOffset UpdatedAt,
    /// <summary>Most recent run timestamp, or null if never launched.</summary>
    DateTimeOffset? LastRunAt = null,
    /// <summary>Whether new launches permit outbound network access by default.</summary>
    bool AllowInternet = true,
    /// <summary>Whether tasks launched under this project should appear in the floating window list.</summary>
    bool IsFloatingEnabled = true,
    /// <summary>Git client configuration for this project.</summary>
    GitClient GitClient = GitClient.Default,
    /// <summary>Configuration for generating gateway routes natively from running processes.</summary>
    WebServerProfile? WebServer = null,
    /// <summary>List of project dependencies.</summary>
    IReadOnlyList<ProjectDependency>? Dependencies = null,
    /// <summary>Configuration and status of an optional container-per-project environment.</summary>
    ContainerProfile? Container = null,
    /// <summary>Interval in seconds between resource metric snapshots.</summary>
    int IntervalSnapshotSeconds = 5,
    /// <summary>
    /// Name of a Docker Compose service that should be recognised as
    /// "belonging to this project". When set, the metrics sampler
    /// (<c>IDockerComposeService.TryGetStatsAsync</c>) walks the compose
    /// project containers and resolves stats by this service name with the
    /// longest-token match as a fallback. Leave <see langword="null"/> /
    /// whitespace when the project doesn't have a dedicated Compose service
    /// — the resolver still picks something but the display path will read
    /// "via shared compose" instead of "via &lt;service&gt;".
    /// </summary>
    string? LinkedComposeService = null,
    /// <summary>
    /// When <see langword="true"/>, per-process NVIDIA VRAM is added to the project score
    /// as a **cold peak** bias toward matching steady-state prior runs (and the adaptive
    /// cold reference escalator). When <see langword="false"/>, that GPU term is dropped so
    /// GGUF / warmup-heavy projects are not forced to look like generic Electron.
    /// </summary>
    bool IncludeGpu = false,
    /// <summary>
    /// When <see langword="true"/> (default) and <see cref="IncludeGpu"/> is on, the adaptive
    /// estimator biases cold-load peak VRAM toward prior runs that share this project's
    /// LaunchCommand. Set this to <see langword="false"/> for projects whose absolute VRAM
    /// peak doesn't reflect the model identity — e.g. a starter checkpoint that progressively
    /// loads layers from a GPU-managed buffer cache, so the peak you observe can match a
    /// totally different LLM if you swap the model and the OS still has the bytes warm.
    /// </summary>
    bool ScoreGpuVram = true,
    /// <summary>
    /// When <see langword="true"/> and <see cref="IncludeGpu"/> is on, per-process GPU 3D
    /// usage is folded into the project score as weak evidence. Default
    /// <see langword="false"/>: drivers often attribute desktop composition or a **negative**
    /// VRAM delta to a process with near-zero utilization, which would otherwise keep
    /// unrelated projects at score 0 and strip "show recommended" entirely.
    /// </summary>
    bool ScoreGpuUsage = false,
    /// <summary>The runtime install the project is pinned to; null runs whatever the shell finds.</summary>
    RuntimeSelection? Runtime = null,
    /// <summary>Whether the "Private memory" category counts in the project's memory score. Off by default.</summary>
    bool ScorePrivateMemory = false)
{
    /// <summary>Composes an "unsaved" project with sensible defaults - used by the drafts UI.</summary>
    public static Project NewDraft(string? suggestedName = null) =>
        new(
            Id: Guid.NewGuid(),
            Name: suggestedName ?? "New project",
            Directory: string.Empty,
            LaunchCommand: string.Empty,
            Shell: ShellKind.Default,
            EnvironmentOverrides: new Dictionary<string, string>(),
            Throttling: ThrottlingProfile.Unlimited,
            Notes: null,
            CreatedAt: DateTimeOffset.UtcNow,
            UpdatedAt: DateTimeOffset.UtcNow);
}
