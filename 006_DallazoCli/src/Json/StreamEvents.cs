using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallazo.Cli.Json;

/// <summary>
/// Shared JSON options for CLI event streaming.
///
/// `snake_case` property naming, `WhenWritingNull` skips None-typed
/// optional fields, `WriteIndented: false` emits one compact line per event
/// so a downstream reader can `while (readLine() != null) parse()`.
/// </summary>
internal static class CliJson
{
    /// <summary>
    /// A single shared instance lets System.Text.Json reuse its cached metadata across events.
    /// SnakeCaseLower turns WasAutoRegistered into was_auto_registered.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>Emit one event as a single JSON line on stdout.</summary>
    public static void WriteEvent(CliJsonEvent evt)
    {
        // The argument is typed as the base record, so the serializer applies the polymorphic
        // attributes and writes the "event" discriminator first.
        var json = JsonSerializer.Serialize(evt, Options);
        Console.Out.WriteLine(json);
    }
}

/// <summary>
/// All `--json` events share this shape: a type discriminator first, then
/// schema_version and timestamp, then the per-event payload.
///
/// Clients should switch on `event` and ignore unknown variants.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "event")]
[JsonDerivedType(typeof(SessionStartedJsonEvent),       "session_started")]
[JsonDerivedType(typeof(AlreadyRunningJsonEvent),       "already_running")]
[JsonDerivedType(typeof(LogLineJsonEvent),              "log_line")]
[JsonDerivedType(typeof(SessionExitedJsonEvent),        "session_exited")]
[JsonDerivedType(typeof(ProjectJsonEvent),              "project")]
[JsonDerivedType(typeof(PingJsonEvent),                 "ping")]
[JsonDerivedType(typeof(StatusJsonEvent),               "status")]
[JsonDerivedType(typeof(HistorySessionJsonEvent),       "history_session")]
[JsonDerivedType(typeof(DiffMetricJsonEvent),           "diff_metric")]
[JsonDerivedType(typeof(VerifyJsonEvent),               "verify")]
[JsonDerivedType(typeof(ErrorJsonEvent),                "error")]
public abstract record CliJsonEvent
{
    /// <summary>
    /// The negative orders place schema_version and timestamp before payload properties, which keep
    /// the default order of 0. Example: {"event":"ping","schema_version":1,"timestamp":...}.
    /// </summary>
    [JsonPropertyOrder(-100)] public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// The timestamp is taken when the record is constructed, not when it is written.
    /// </summary>
    [JsonPropertyOrder(-90)] public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Each derived record needs its own JsonDerivedType entry on the base. Serialising an unregistered
/// subtype throws rather than writing it without a discriminator.
/// </summary>
public sealed record SessionStartedJsonEvent(
    string SessionId,
    string ProjectId,
    string ProjectName,
    bool WasAutoRegistered) : CliJsonEvent;

public sealed record AlreadyRunningJsonEvent(
    string SessionId,
    string ProjectId,
    string ProjectName,
    string LaunchSource,
    DateTimeOffset StartedAt) : CliJsonEvent;
