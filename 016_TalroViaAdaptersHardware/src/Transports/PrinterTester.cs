using TalroVia.Adapters.Hardware.EscPos;
using TalroVia.Application.Printing;

namespace TalroVia.Adapters.Hardware.Transports;

/// <summary>
/// Sends one test page to one printer, without the cash drawer pulse.
/// </summary>
public sealed class PrinterTester : IPrinterTester
{
    /// <summary>
    /// How long the printer gets before the test gives up. A test the clerk sits through has
    /// to come to an end.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly Func<PrinterConfiguration, IReceiptPrinter?> build;

    /// <param name="build">
    /// How the test reaches the printer.
    /// </param>
    public PrinterTester(Func<PrinterConfiguration, IReceiptPrinter?> build) => this.build = build;

    public async Task<PrintOutcome> PrintAsync(PrinterConfiguration printer, ReceiptDocument page, CancellationToken cancellationToken)
    {
        // Checked before any work is queued on the thread pool.
        ArgumentNullException.ThrowIfNull(printer);
        ArgumentNullException.ThrowIfNull(page);

        // Off the calling thread: USB and the Windows spooler do their work synchronously and
        // would hold the UI one for as long as the printer does.
        return await Task.Run(async () =>
        {
            // A null result means there is no route to this printer, and it is reported as an
            // Unreachable outcome rather than thrown.
            var renderer = build(printer);

            if (renderer is null)
            {
                return PrintOutcome.Failed(
                    PrintFailureReason.Unreachable,
                    "This printer cannot be reached from this computer.");
            }

            // Printers not using ESC/POS try label rendering first. A null result falls back to
            // ESC/POS.
            var local = printer.Profile.Language != PrinterLanguage.EscPos
                ? LabelRendering.TryRender(page, printer.Profile)
                : null;

            // The drawer pulse is always left out, so a test page never opens the cash drawer.
            RenderedDocument rendered = local
                ?? EscPosRenderer.Render(page, printer.Profile, openDrawer: false);

            return await renderer.SendAsync(rendered.Payload, Timeout, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }
}
