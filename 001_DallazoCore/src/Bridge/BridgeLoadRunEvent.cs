namespace Dallazo.Core.Bridge;

public sealed record BridgeLoadRunEvent(Guid MonitorProjectId, string Kind, string? PayloadJson, DateTimeOffset CreatedAt);
