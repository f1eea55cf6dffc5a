namespace CyroLin.Tunnel.Proxy;

/// <summary>
/// Outcome of <see cref="ClientHelloSniffer"/>: a name was read, the bytes hold none, more bytes
/// are needed, or the bytes are not of the sniffed protocol.
/// </summary>
public enum SniffVerdict
{
    Found,
    NotFound,
    NeedMore,
    NotApplicable,
}
