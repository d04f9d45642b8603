using Dallazo.Core.Models;

namespace Dallazo.Desktop.ViewModels;

/// <summary>
/// One socket of the attached session in the Monitor page's connection list. Rows are immutable:
/// <see cref="Key"/> holds everything shown, so a changed connection is a new row.
/// </summary>
public sealed class NetworkConnectionViewModel
{
    public NetworkConnectionViewModel(NetworkConnectionSnapshot snapshot)
    {
        Protocol = snapshot.Protocol;
        State = snapshot.State;
        Pid = snapshot.Pid;
        ProcessName = snapshot.ProcessName;
        ServiceName = snapshot.ServiceName;
        LocalEndpoint = FormatEndpoint(snapshot.LocalAddress, snapshot.LocalPort);
        // A listening socket has no peer; its remote side reads as a wildcard.
        RemoteEndpoint = IsListening ? "*" : FormatEndpoint(snapshot.RemoteAddress, snapshot.RemotePort);
        Key = $"{Protocol}|{LocalEndpoint}|{RemoteEndpoint}|{Pid}|{State}|{ServiceName}";
    }

    public string Key { get; }

    public NetworkProtocol Protocol { get; }

    public TcpConnectionState State { get; }

    public bool IsListening => State == TcpConnectionState.Listen;

    public bool IsEstablished => State == TcpConnectionState.Established;

    public int Pid { get; }

    public string ProcessName { get; }

    public string ServiceName { get; }

    public string LocalEndpoint { get; }

    public string RemoteEndpoint { get; }

    public string ProtocolText => Protocol.ToString().ToUpperInvariant();

    public string StateText => State.ToString();

    /// <summary>IPv6 addresses are bracketed so the port stays readable: [::1]:5000.</summary>
    private static string FormatEndpoint(string address, int port)
        => (address.Contains(':') ? $"[{address}]" : address) + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
