/*
 * Turns a failed connect attempt into a ConnectFailureReason and formats that reason as a short
 * support code. The classifier first matches the exception's own type, then walks the
 * inner-exception chain. Only when nothing recognisable is found does it use the attempt's
 * progress flags to infer the stage that failed.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using CyroLin.Models;

namespace CyroLin.Services.Xray;

/// <summary>Short support codes of the failure reasons, shown beside the text and copyable.</summary>
public static class ConnectFailureCodes
{
    /// <summary>
    /// The code is the enum's number padded to two digits; for example, a reason with value 7 gives
    /// VN-CON-07.
    /// </summary>
    public static string For(ConnectFailureReason reason) => $"VN-CON-{(int)reason:D2}";
}

/// <summary>Maps what an attempt threw to the reason the user is told.</summary>
public static class ConnectFailureClassifier
{
    public static ConnectFailureReason Classify(Exception ex, bool portDialed, bool portReachable, bool tunnelStarted)
    {
        switch (ex)
        {
            case ConnectFailureException cfe:
                return cfe.Reason;
            case OperationCanceledException or TimeoutException:
                return ConnectFailureReason.Timeout;
            case SocketException se:
                // Resets and aborts are read as TLS interception, the same as an
                // AuthenticationException. Any other socket error gives Unknown without the inner
                // exception being examined.
                return se.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain => ConnectFailureReason.DnsFailed,
                    SocketError.ConnectionRefused => ConnectFailureReason.ConnectionRefused,
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.NetworkDown
                        => ConnectFailureReason.NetworkUnreachable,
                    SocketError.TimedOut => ConnectFailureReason.Timeout,
                    SocketError.ConnectionReset or SocketError.ConnectionAborted => ConnectFailureReason.TlsIntercepted,
                    _ => ConnectFailureReason.Unknown,
                };
            case AuthenticationException:
                return ConnectFailureReason.TlsIntercepted;
        }

        // The recursion passes the same flags, so a wrapped exception is classified like the bare
        // one. The flags decide only after the innermost exception matched nothing, and
        // tunnelStarted is checked before the port flags.
        if (ex.InnerException is { } inner)
            return Classify(inner, portDialed, portReachable, tunnelStarted);
        if (tunnelStarted) return ConnectFailureReason.TunnelUpButNoTraffic;
        if (portDialed && portReachable) return ConnectFailureReason.HandshakeRejected;
        return ConnectFailureReason.Unknown;
    }
}
