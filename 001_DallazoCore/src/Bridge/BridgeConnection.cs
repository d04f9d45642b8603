namespace Dallazo.Core.Bridge;

public sealed record BridgeConnection(Guid MonitorProjectId, string ProjectName, string ConnectedBy, DateTimeOffset ConnectedAt);
