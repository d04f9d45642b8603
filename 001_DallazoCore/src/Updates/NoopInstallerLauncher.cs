using System.Threading;
using System.Threading.Tasks;

namespace Dallazo.Core.Updates;

/// <summary>
/// Used when the host can't drive the platform installer at all
/// (Linux without an xdg-open handler in `$PATH`, headless test
/// runs). Always returns <c>false</c> so the caller surfaces an
/// "install downloaded, please run it manually" affordance
/// instead of pretending the launch happened.
/// </summary>
public sealed class NoopInstallerLauncher : IInstallerLauncher
{
	/// <summary>
	/// Ignores the path and token. False tells the caller that nothing was launched.
	/// </summary>
	public Task<bool> LaunchAsync(string installerPath, CancellationToken cancellationToken = default)
		=> Task.FromResult(false);
}
