using Dallazo.Core.Models;

namespace Dallazo.Core.Auth;

public sealed record HeartbeatResponse(Tier Tier);
