using System.Net.Sockets;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports;

/// <summary>Maps socket errors to print failure reasons.</summary>
public static class SocketFaultClassifier
{
    /// <summary>
    /// Refused and host-down both mean the address answered or was known, unlike name and routing
    /// errors below.
    /// </summary>
    public static PrintFailureReason Classify(SocketError error) => error switch
    {
        // Port closed / refused — printer not listening.
        SocketError.ConnectionRefused => PrintFailureReason.Unreachable,
        // ICMP host-down, never reached the host.
        SocketError.HostDown => PrintFailureReason.Unreachable,
        // DNS failure / network routing.
        SocketError.HostNotFound => PrintFailureReason.Unreachable,
        SocketError.HostUnreachable => PrintFailureReason.Unreachable,
        SocketError.NetworkUnreachable => PrintFailureReason.Unreachable,
        SocketError.NetworkDown => PrintFailureReason.Unreachable,
        SocketError.AddressNotAvailable => PrintFailureReason.Unreachable,
        // Send or connect timeout — printer not responding in time.
        SocketError.TimedOut => PrintFailureReason.TimedOut,
        // Connection severed mid-stream — jam/transport drop.
        SocketError.ConnectionReset => PrintFailureReason.DeviceFault,
        SocketError.ConnectionAborted => PrintFailureReason.DeviceFault,
        _ => PrintFailureReason.Unknown
    };
}
