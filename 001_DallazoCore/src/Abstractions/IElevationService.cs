/*
 * Reports whether the process is elevated and whether it can restart itself elevated.
 */
namespace Dallazo.Core.Abstractions;

public interface IElevationService
{
    bool IsElevated { get; }
    bool CanRequestElevation { get; }
    Task<bool> RestartElevatedAsync();
}
