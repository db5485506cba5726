namespace TalroVia.Application.Printing;

/// <summary>
/// A destination that consumes receipt payloads - a transport.
/// <para>
/// Deliberately agnostic: implementations differ in reachability and acknowledgement, not in interface. The spool consumes the
/// interface and never knows which transport it is driving, so retrying, failing over, and the job lifecycle are written once
/// rather than once per transport.
/// </para>
/// </summary>
public interface IReceiptPrinter
{
    /// <summary>The name given to the printer when it was configured. Used for the re-print chooser and for failover preference, never for identity.</summary>
    string Name { get; }

    /// <summary>The transport this destination speaks, so the handler that persists the outcome never needs to know the concrete type.</summary>
    PrintTargetKind Target { get; }

    /// <summary>Sends a payload and, where the transport allows, waits for the printer to acknowledge.</summary>
    Task<PrintOutcome> SendAsync(ReadOnlyMemory<byte> payload, TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the drawer-kick pulse alone - a pulse in its own payload, so the printer executes it apart from any cut.
    /// <para>
    /// This is the recovery for a receipt that printed while its kick failed: stranding the drawer shut on a cash sale
    /// empties a till mid-shift, and the remedy must reach the drawer without a second receipt following the first.
    /// </para>
    /// </summary>
    Task<PrintOutcome> KickDrawerAsync(TimeSpan timeout, CancellationToken cancellationToken = default);
}
