/*
 * Immutable record of one connection, with its owning process id and name, protocol, local and
 * remote address and port, TCP state and service name.
 */
namespace Dallazo.Core.Models;

public sealed record NetworkConnectionSnapshot(
    int Pid,
    string ProcessName,
    NetworkProtocol Protocol,
    string LocalAddress,
    int LocalPort,
    string RemoteAddress,
    int RemotePort,
    TcpConnectionState State,
    string ServiceName);
