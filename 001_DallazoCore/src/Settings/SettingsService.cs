using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Settings;

/// <summary>
/// The application settings held in memory over <see cref="ISettingsStore"/>. <see cref="Current"/>
/// is read from the store once, when the service is built (before any view reads it), and replaced
/// by each <see cref="UpdateAsync"/>, which saves first and then raises <see cref="Changed"/> with
/// the new values.
/// </summary>
public sealed class SettingsService
{
    private readonly ISettingsStore _store;
    private readonly SemaphoreSlim _updateGate = new(1, 1);

    public SettingsService(ISettingsStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // The SQLite store completes synchronously, so this does not block on another thread.
        Current = _store.LoadAsync().GetAwaiter().GetResult();
    }

    public AppSettings Current { get; private set; }

    /// <summary>Raised after every update, on the updating thread, with the saved settings.</summary>
    public event EventHandler<AppSettings>? Changed;

    /// <summary>
    /// Applies <paramref name="update"/> to the current settings and persists the result. Updates
    /// run one at a time, so two concurrent edits both land.
    /// </summary>
    public async Task UpdateAsync(Func<AppSettings, AppSettings> update, CancellationToken cancellationToken = default)
    {
        AppSettings next;
        await _updateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            next = update(Current);
            await _store.SaveAsync(next, cancellationToken).ConfigureAwait(false);
            Current = next;
        }
        finally
        {
            _updateGate.Release();
        }

        Changed?.Invoke(this, next);
    }
}
