using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// Reprints and copies of finalised documents: the reprint service decides (and logs) each copy,
/// excess copies needing their authorisation; an allowed copy is composed with its duplicate or
/// void marker and either enqueued on a receipt printer or handed back unprinted.
/// </summary>
public sealed class SpoolingReprints
{
    private readonly ReprintService reprints;
    private readonly ISaleHistoryStore sales;
    private readonly SpoolingSaleReceipts receipts;
    private readonly Func<PrinterConfiguration, IReceiptSpooler> spoolerFor;

    public SpoolingReprints(
        ReprintService reprints,
        ISaleHistoryStore sales,
        SpoolingSaleReceipts receipts,
        Func<PrinterConfiguration, IReceiptSpooler> spoolerFor)
    {
        ArgumentNullException.ThrowIfNull(reprints);
        ArgumentNullException.ThrowIfNull(sales);
        ArgumentNullException.ThrowIfNull(receipts);
        ArgumentNullException.ThrowIfNull(spoolerFor);
        this.reprints = reprints;
        this.sales = sales;
        this.receipts = receipts;
        this.spoolerFor = spoolerFor;
    }

    /// <summary>The reprint target for a configured receipt printer.</summary>
    public ReprintPrinter PrinterFor(PrinterConfiguration printer)
    {
        ArgumentNullException.ThrowIfNull(printer);
        return new ReprintPrinter(spoolerFor(printer), printer.Profile.Width);
    }

    /// <summary>Takes a copy of the stored sale without printing it; null when no sale has the uid.</summary>
    public async Task<ReprintCopy?> TakeCopyAsync(UserActor actor, Guid saleUid, CancellationToken token = default)
    {
        var document = Stored(saleUid);
        return document is null ? null : await TakeDocumentCopyAsync(actor, document, token).ConfigureAwait(false);
    }

    /// <summary>Takes a copy of the given document without printing it.</summary>
    public async Task<ReprintCopy> TakeDocumentCopyAsync(UserActor actor, FinalisedDocumentReceipt document, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(document);
        var result = await DecideAsync(actor, document, token).ConfigureAwait(false);
        if (result.Verdict != ReprintVerdict.Reprinted || result.Outcome is not { } outcome)
        {
            return new ReprintCopy(result.Verdict, null, null, 0);
        }

        var marker = receipts.CopyMarker(outcome.Kind, outcome.CopyNumber, outcome.TakenAt);
        return new ReprintCopy(result.Verdict, document, marker, outcome.CopyNumber);
    }

    /// <summary>Reprints the stored document with the uid on the terminal's receipt printer.</summary>
    public Task<ReprintHandoff> RePrintAsync(UserActor actor, Guid returnUid, CancellationToken token) =>
        ReprintDocumentAsync(actor, sales.Receipt(returnUid), token);

    /// <summary>Reprints the given document on the terminal's receipt printer.</summary>
    public Task<ReprintHandoff> ReprintDocumentAsync(UserActor actor, FinalisedDocumentReceipt document, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(document);
        return PrintAsync(actor, document, null, token);
    }

    /// <summary>
    /// Reprints the stored sale on the chosen printer, or the terminal's own when none is chosen;
    /// null when no sale has the uid.
    /// </summary>
    public async Task<ReprintHandoff?> ReprintSaleAsync(UserActor actor, Guid saleUid, ReprintPrinter? printer = null, CancellationToken token = default)
    {
        var document = Stored(saleUid);
        return document is null ? null : await PrintAsync(actor, document, printer, token).ConfigureAwait(false);
    }

    private async Task<ReprintHandoff> PrintAsync(UserActor actor, FinalisedDocumentReceipt document, ReprintPrinter? printer, CancellationToken token)
    {
        // With nowhere to print, no copy is taken, so the allowance is not spent.
        if (printer is null && !receipts.HasReceiptPrinter)
        {
            return new ReprintHandoff(default, true, false, 0, string.Empty, 0);
        }

        var result = await DecideAsync(actor, document, token).ConfigureAwait(false);
        if (result.Verdict != ReprintVerdict.Reprinted || result.Outcome is not { } outcome)
        {
            return new ReprintHandoff(result.Verdict, false, false, 0, string.Empty, 0);
        }

        var marker = receipts.CopyMarker(outcome.Kind, outcome.CopyNumber, outcome.TakenAt);
        var ticket = receipts.PrintCopy(document, marker, printer?.Spooler, printer?.Width);
        return new ReprintHandoff(result.Verdict, false, true, outcome.CopyNumber, ticket.TargetName, 1);
    }

    private Task<ReprintResult> DecideAsync(UserActor actor, FinalisedDocumentReceipt document, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(actor);
        return reprints.ReprintAsync(actor, new ReprintRequest(document.DocumentUid, document.BusinessNumber, document.IsVoided), token);
    }

    private FinalisedDocumentReceipt? Stored(Guid saleUid)
    {
        try
        {
            return sales.Receipt(saleUid);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }
}
