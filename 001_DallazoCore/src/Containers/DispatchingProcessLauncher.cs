using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Containers;

/// <summary>
/// Composite launcher: a request with a <see cref="LaunchRequest.Container"/> attaches to that
/// container through <see cref="ContainerProcessLauncher"/>; any other request starts a host
/// process through the native launcher.
/// </summary>
public sealed class DispatchingProcessLauncher : IProcessLauncher
{
    private readonly IProcessLauncher _native;
    private readonly ContainerProcessLauncher _container;

    public DispatchingProcessLauncher(IProcessLauncher native, ContainerProcessLauncher container)
    {
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _container = container ?? throw new ArgumentNullException(nameof(container));
    }

    public Task<IProcessSession> LaunchAsync(LaunchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request.Container is null
            ? _native.LaunchAsync(request, cancellationToken)
            : _container.LaunchAsync(request, cancellationToken);
    }
}
