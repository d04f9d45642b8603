/*
 * Unknown sits at zero, followed by the TCP connection states from Closed to DeleteTcb.
 */
namespace Dallazo.Core.Models;

public enum TcpConnectionState
{
    Unknown,
    Closed,
    Listen,
    SynSent,
    SynReceived,
    Established,
    FinWait1,
    FinWait2,
    CloseWait,
    Closing,
    LastAck,
    TimeWait,
    DeleteTcb,
}
