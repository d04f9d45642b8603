/*
 * Opens a real loopback TCP listener on a port the system picks and checks that a snapshot limited
 * to this process's id reports it as a listening TCP row. The second test asks about a single pid
 * that cannot belong to a process and expects no rows.
 */
using System.Net;
using System.Net.Sockets;
using Dallazo.Core.Linux.Networking;
using Dallazo.Core.Models;

namespace Dallazo.Tests.Linux;

public sealed class LinuxNetworkInspectorTests
{
    [Fact]
    public void SeesATcpListenerOfTheGivenPid()
    {
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;

            // The set holds only this test process, which owns the listener.
            var connections = new LinuxNetworkInspector().Snapshot(new HashSet<int> { Environment.ProcessId });

            var row = Assert.Single(connections, c => c.LocalPort == port);
            Assert.Equal(Environment.ProcessId, row.Pid);
            Assert.Equal(NetworkProtocol.Tcp, row.Protocol);
            Assert.Equal("127.0.0.1", row.LocalAddress);
            Assert.Equal(TcpConnectionState.Listen, row.State);
        }
        finally
        {
            // Stops the listener even if an assert above fails.
            listener.Stop();
        }
    }

    [Fact]
    public void PidsWithoutSocketsGiveNoRows()
        => Assert.Empty(new LinuxNetworkInspector().Snapshot(new HashSet<int> { int.MaxValue }));
}
