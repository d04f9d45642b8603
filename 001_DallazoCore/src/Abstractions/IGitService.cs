/*
 * Declares git checks on a directory: whether it is a repository, a nullable status and a fetch,
 * each taking an optional git executable path.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IGitService
{
    Task<bool> IsRepositoryAsync(string directory, string? gitExecutable = null, CancellationToken cancellationToken = default);
    Task<GitStatus?> GetStatusAsync(string directory, string? gitExecutable = null, CancellationToken cancellationToken = default);
    Task<bool> FetchAsync(string directory, string? gitExecutable = null, CancellationToken cancellationToken = default);
}
