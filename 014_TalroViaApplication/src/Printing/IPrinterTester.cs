namespace TalroVia.Application.Printing;

/// <summary>
/// Sends the built-in test page to a printer and reports what happened.
/// <para>
/// This is the one place a configured printer is driven outside the spooler. It does so to confirm reachability, and that
/// justification is why this class alone of the printing code constructs a transport: the page bypasses the job store by
/// design, because a failed test that enqueued a job would leave every restart trying to reprint it.
/// </para>
/// </summary>
public interface IPrinterTester
{
    /// <summary>
    /// Builds the page in the printer's own language at its own receipt width and sends it, with the drawer-kick pulse when
    /// the configuration says there is a drawer attached - the drawer is worth proving too, and this is the only place it can
    /// be proved without ringing up a sale. A label roll is never opened by this, at any distance, with no option to ask for it.
    /// </summary>
    Task<PrintOutcome> PrintAsync(PrinterConfiguration printer, ReceiptDocument page, CancellationToken cancellationToken);
}
