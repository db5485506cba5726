using System.Globalization;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports;

/// <summary>
/// DLE EOT status queries for ESC/POS hardware receipt printers.
/// </summary>
/// <remarks>
/// <para>
/// Standard commands sent as 3 bytes: <c>DLE EOT n</c>. For <c>n = 2</c> and <c>n = 4</c> the
/// printer answers with a one-byte reply whose bits map the fault matrix.
/// </para>
/// <para>
/// Hardware-safety contract: every query has a hard upper bound — its own 500 ms budget AND the
/// caller-supplied deadline. A printer that ignores the query MUST NOT block the call.
/// </para>
/// </remarks>
internal static class EscPosStatus
{
    /// <summary>Per-query cut-off — on timeout the query reports null (printer ignores query).</summary>
    internal static readonly TimeSpan QueryTimeout = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// DLE and EOT lead every status query; the third byte picks which status byte the printer
    /// returns.
    /// </summary>
    private const byte DataLinkEscape = 0x10; // 16 — DLE
    private const byte EndOfTransmission = 0x04; // 4 — EOT

    /// <summary>
    /// Recognises a payload that is exactly one drawer-kick command (<c>0x1B 0x70</c> followed by
    /// its three parameter bytes). Commands that merely contain the pair must not match.
    /// </summary>
    internal static bool IsDrawerKickOnly(ReadOnlySpan<byte> payload) =>
        payload.Length == 5 && payload[0] == 0x1B && payload[1] == 0x70;

    /// <summary>
    /// Queries the printer's two faults the status-query path can see (paper-end, cover) and
    /// maps them to a failed outcome, or <c>null</c> when the printer reports neither. A query
    /// that times out or answers unusable is not evidence either way — the caller's verdict
    /// stands, because receipts print on printers that ignore every query.
    /// </summary>
    internal static async Task<PrintOutcome?> ReadBlockingFaultAsync(IPrinterChannel channel, CancellationToken deadline)
    {
        // Paper is queried first, so a printer with both paper-end and a fault bit set reports
        // PaperOut.
        var paper = await QueryAsync(channel, 4, deadline).ConfigureAwait(false);
        // Any bit of 0x60 set means paper end, e.g. a reply of 0x72 fails while 0x12 passes.
        if (paper is byte paperByte && (paperByte & 0x60) != 0)
            return PrintOutcome.Failed(
                PrintFailureReason.OutOfPaper,
                string.Create(CultureInfo.InvariantCulture, $"Paper end reported (DLE EOT 4 = 0x{paperByte:X2})."));

        var recoverable = await QueryAsync(channel, 2, deadline).ConfigureAwait(false);
        // Bit 0x04 is reported as cover open; bit 0x40 alone is reported as a general printer
        // error.
        if (recoverable is byte faultByte && (faultByte & 0x44) != 0)
            return PrintOutcome.Failed(
                PrintFailureReason.DeviceFault,
                string.Create(CultureInfo.InvariantCulture, $"{((faultByte & 0x04) != 0 ? "Cover open" : "Printer error")} reported (DLE EOT 2 = 0x{faultByte:X2})."));

        // A null here is no proof the printer is fine, since a timed-out or rejected query also
        // lands here.
        return null;
    }

    /// <summary>
    /// Sends <c>DLE EOT function</c> and returns the one-byte reply, or <c>null</c> when the
    /// printer ignores the query or answers with something that is not a status byte within
    /// <see cref="QueryTimeout"/>.
    /// </summary>
    internal static async Task<byte?> QueryAsync(IPrinterChannel channel, byte function, CancellationToken deadline)
    {
        // Linked with the caller's deadline — either source cancels the attempt unread.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(deadline);
        // The 500 ms cap applies even when the caller's deadline is later, so one silent printer
        // costs at most that per query.
        linked.CancelAfter(QueryTimeout);

        var reply = new byte[1];
        try
        {
            await channel.WriteAsync(new[] { DataLinkEscape, EndOfTransmission, function }, linked.Token).ConfigureAwait(false);
            // A status byte must have bits 0x12 set and bits 0x81 clear: 0x12 passes, 0x13 or 0x92
            // returns null.
            if (await channel.ReadAsync(reply, linked.Token).ConfigureAwait(false) != 1 || (reply[0] & 0x93) != 0x12)
                return null; // Not a status byte — one stray byte must not stop receipts.
            return reply[0];
        }
        catch (OperationCanceledException) when (!deadline.IsCancellationRequested)
        {
            // Only this query's own timeout is swallowed; cancellation from the caller's deadline
            // still propagates.
            return null;
        }
    }
}
