/*
 * Inspects a directory and returns the detected project stack.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface IProjectInspector
{
    Task<ProjectStackDetection> InspectAsync(
        string directory,
        CancellationToken cancellationToken = default);
}
