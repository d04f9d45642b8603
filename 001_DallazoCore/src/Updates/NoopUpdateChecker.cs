using System.Threading;
using System.Threading.Tasks;

namespace Dallazo.Core.Updates;

/// <summary>
/// Used when the runtime can't perform an update check (Debug
/// builds with no manifest URL configured, headless test runs).
/// Always resolves to <c>null</c> — equivalent to "no update
/// available" from the UI's perspective, but doesn't touch the
/// network at all.
/// </summary>
public sealed class NoopUpdateChecker : IUpdateChecker
{
	/// <summary>
	/// Completes synchronously with null. It never touches the network and ignores cancellation.
	/// </summary>
	public Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken = default)
		=> Task.FromResult<UpdateInfo?>(null);
}
