using Dallazo.Core.Abstractions;
using Dallazo.Core.Models;

namespace Dallazo.Core.Projects;

/// <summary>
/// Applies CPU, memory and network settings to a running session through the platform's
/// throttling and network-block services. Without a network-block service a block only holds at
/// the application layer (SoftBlocked).
/// </summary>
public sealed class ResourceControlService : IResourceControlService
{
    private readonly IThrottlingService? _throttling;
    private readonly INetworkBlockService? _network;

    public ResourceControlService(IThrottlingService? throttling = null, INetworkBlockService? network = null)
    {
        _throttling = throttling;
        _network = network;
    }

    public async Task<ResourceControlResult> ApplyAsync(
        IProcessSession session,
        int? cpuCores,
        long? memoryBytes,
        bool allowInternet,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var applied = false;
        string? error = null;
        // No throttling service: applied stays false, and the network setting is still applied
        // below.
        if (_throttling is null)
        {
            error = "Resource caps are not supported on this platform.";
        }
        else
        {
            try
            {
                await _throttling.ApplyAsync(session, new ThrottlingProfile("Custom", memoryBytes, cpuCores), cancellationToken).ConfigureAwait(false);
                applied = true;
            }
            catch (Exception ex)
            {
                // A throttling failure is returned as the error instead of thrown, so the network
                // step still runs. Network failures are not caught here.
                error = ex.Message;
            }
        }

        NetworkBlockState state;
        if (_network is null)
        {
            // Without a block service, the state only reflects the choice. A block is reported as
            // SoftBlocked.
            state = allowInternet ? NetworkBlockState.Allowed : NetworkBlockState.SoftBlocked;
        }
        else if (allowInternet)
        {
            await _network.UnblockAsync(session.Id, cancellationToken).ConfigureAwait(false);
            state = NetworkBlockState.Allowed;
        }
        else
        {
            // The service reports the state it reached, which may differ from a full block.
            state = await _network.BlockAsync(session, cancellationToken).ConfigureAwait(false);
        }

        // The downgrade flag is read only after a memory cap was applied. applied being true means
        // _throttling ran, so it is not null.
        return new ResourceControlResult(applied, error, applied && memoryBytes is not null && _throttling!.LastMemoryCapDowngraded, state);
    }
}
