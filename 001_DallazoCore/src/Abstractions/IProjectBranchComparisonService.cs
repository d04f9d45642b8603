/*
 * Compares two named branches of one project, returning a nullable result, and lists the branch
 * names known for that project.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IProjectBranchComparisonService
{
    Task<BranchComparison?> CompareAsync(
        Guid projectId,
        string baselineBranch,
        string targetBranch,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> GetKnownBranchesAsync(
        Guid projectId,
        CancellationToken cancellationToken = default);
}
