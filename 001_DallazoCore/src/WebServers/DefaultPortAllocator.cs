using Dallazo.Core.Abstractions;

namespace Dallazo.Core.WebServers;

/// <summary>
/// Finds loopback TCP ports by checking both the OS listener table and a real bind.
/// </summary>
public sealed class DefaultPortAllocator : IPortAllocator
{
    public int AllocateFree(int preferredStart = 8000)
    {
        if (preferredStart is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(preferredStart));
        }

        // Search at least 1024 consecutive ports starting at the preferred
        // value — typical local-dev environments won't have more than a few
        // dozen listeners, but scanning 1k entries is essentially free.
        const int SearchSpan = 1024;
        // The scan covers at most 1024 ports and stops at 65535. Example: a start of 65000 checks
        // only 65000–65535.
        for (int port = preferredStart; port < preferredStart + SearchSpan && port <= 65535; port++)
        {
            if (IsPortFree(port))
            {
                return port;
            }
        }

        throw new InvalidOperationException(
            $"No free TCP port found in [{preferredStart}, {preferredStart + SearchSpan}].");
    }

    public bool IsPortFree(int port)
    {
        if (port is < 1 or > 65535)
        {
            // Out-of-range values report "not free" instead of throwing, so callers need no range
            // check of their own.
            return false;
        }

        // The OS table lists listeners on every address, which catches ports the loopback-only
        // bind below would miss.
        if (IsPortInUseAccordingToOs(port))
        {
            return false;
        }

        // Defence in depth: treat any TcpListener bind failure as "in use"
        // rather than handing out a port we couldn't verify was free.
        try
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            // Start then Stop on loopback proves the port was bindable at that moment; the port is
            // released again straight away.
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    private static bool IsPortInUseAccordingToOs(int port)
    {
        try
        {
            System.Net.NetworkInformation.IPGlobalProperties globals =
                System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();

            // Only active listeners count. Ports held by outgoing connections or lingering in
            // TIME_WAIT are not considered here.
            foreach (System.Net.IPEndPoint endpoint in globals.GetActiveTcpListeners())
            {
                if (endpoint.Port == port)
                {
                    return true;
                }
            }
        }
        catch
        {
            // If the OS can't enumerate listeners, fall through to the
            // TcpListener bind probe in IsPortFree.
        }

        return false;
    }
}
