using System.Net;

namespace CyroLin.Tunnel.Tun;

/// <summary>The four-tuple that identifies one TCP flow seen on the TUN device.</summary>
public readonly record struct TcpSessionKey(IPAddress SrcIp, IPAddress DstIp, ushort SrcPort, ushort DstPort);

/// <summary>Lifecycle of a <see cref="TcpSession"/>; int-sized so the field can be volatile.</summary>
public enum TcpSessionState
{
    Open,
    Closed,
}
