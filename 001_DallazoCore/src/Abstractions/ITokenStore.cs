/*
 * Saves, loads and clears stored tokens; LoadAsync returns a nullable StoredTokens.
 */
using Dallazo.Core.Models;

namespace Dallazo.Core.Abstractions;

public interface ITokenStore
{
    Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default);

    Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
