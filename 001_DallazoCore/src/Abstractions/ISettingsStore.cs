/*
 * Loads and saves application settings asynchronously; LoadAsync returns a non-nullable
 * AppSettings.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
