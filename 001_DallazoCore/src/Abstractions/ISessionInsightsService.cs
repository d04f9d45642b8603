/*
 * Produces insights for one session, addressed by its project id and session id.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ISessionInsightsService
{
    Task<SessionInsights> GetInsightsAsync(
        Guid projectId,
        Guid sessionId,
        CancellationToken cancellationToken = default);
}
