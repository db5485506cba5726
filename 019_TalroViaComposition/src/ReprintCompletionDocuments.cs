using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Sales;

namespace TalroVia.Composition;

/// <summary>
/// The copy documents for reprints: the receipt copy goes through the reprint spooler, the
/// invoice copy goes to the invoice printer, and shares carry the copy's marker as their
/// annotation. Any destination this does not produce answers
/// <see cref="CompletionDocumentOutcome.Failed"/>.
/// </summary>
internal sealed class ReprintCompletionDocuments : ICompletionDocuments
{
    private readonly HostCompletionDocuments inner;
    private readonly SpoolingReprints reprints;
    private readonly Func<UserActor> actor;

    public ReprintCompletionDocuments(
        HostCompletionDocuments inner,
        SpoolingReprints reprints,
        Func<UserActor> actor)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(reprints);
        ArgumentNullException.ThrowIfNull(actor);
        this.inner = inner;
        this.reprints = reprints;
        this.actor = actor;
    }

    public bool HasReceiptPrinter() => inner.HasReceiptPrinter();

    public IReadOnlyList<CompletionReceiptPrinter> ReceiptPrinters() => inner.ReceiptPrinters();

    /// <summary>
    /// Reprints the receipt on the chosen printer.
    /// </summary>
    public async Task<CompletionDocumentResult> ProduceReceiptOnAsync(FinalisedDocumentReceipt receipt, Guid printerUid)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        try
        {
            // An unknown printer uid yields NoPrinter without touching the spooler.
            var printer = inner.ReprintTargetFor(printerUid);
            if (printer is null)
            {
                return new CompletionDocumentResult(CompletionDocumentOutcome.NoPrinter, string.Empty);
            }

            var outcome = await reprints.ReprintSaleAsync(actor(), receipt.DocumentUid, printer)
                .ConfigureAwait(true);
            return ReceiptResult(outcome);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty);
        }
    }

    /// <summary>
    /// Done needs both a Reprinted verdict and an enqueued job; a refused verdict or a job that
    /// was not queued reads as Failed. A null handoff is Failed, while a handoff flagged NoPrinter
    /// reports NoPrinter.
    /// </summary>
    private static CompletionDocumentResult ReceiptResult(ReprintHandoff? outcome)
    {
        if (outcome is { NoPrinter: false } handoff)
        {
            return handoff.Verdict == ReprintVerdict.Reprinted && handoff.Enqueued
                ? new CompletionDocumentResult(CompletionDocumentOutcome.Done, handoff.TargetName)
                : new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty);
        }

        return new CompletionDocumentResult(
            outcome is null ? CompletionDocumentOutcome.Failed : CompletionDocumentOutcome.NoPrinter, string.Empty);
    }

    public string? InvoicePrinterName() => inner.InvoicePrinterName();

    public CompletionShareContext ShareContext(FinalisedDocumentReceipt receipt) => inner.ShareContext(receipt);

    public async Task<CompletionDocumentResult> ProduceAsync(CompletionDestination destination, FinalisedDocumentReceipt receipt)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        try
        {
            switch (destination)
            {
                case CompletionDestination.Receipt:
                    // A null printer hands target choice to the spooler.
                    return ReceiptResult(await reprints.ReprintSaleAsync(actor(), receipt.DocumentUid, null)
                        .ConfigureAwait(true));
                case CompletionDestination.Invoice:
                    // The printer is checked before a copy is taken, so a missing invoice printer does
                    // not consume a reprint copy.
                    if (inner.InvoicePrinterName() is null)
                    {
                        return new CompletionDocumentResult(CompletionDocumentOutcome.NoPrinter, string.Empty);
                    }

                    // A refused copy or one without a marker becomes Failed before anything
                    // reaches the printer.
                    var copy = await CopyAsync(receipt).ConfigureAwait(true);
                    return copy is null
                        ? new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty)
                        : await inner.PrintInvoiceAsync(copy.Value.Document, copy.Value.Annotation).ConfigureAwait(true);
                // The WhatsApp destinations go through ShareAsync, not here.
                default:
                    return new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty);
        }
    }

    public async Task<CompletionDocumentResult> ShareAsync(FinalisedDocumentReceipt receipt, bool jpg, string phone, string message)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        try
        {
            // Each share takes its own copy, so every share goes through the reprint verdict and
            // carries its marker.
            var copy = await CopyAsync(receipt).ConfigureAwait(true);
            return copy is null
                ? new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty)
                : await inner.ShareAsync(copy.Value.Document, jpg, phone, message, copy.Value.Annotation).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return new CompletionDocumentResult(CompletionDocumentOutcome.Failed, string.Empty);
        }
    }

    /// <summary>
    /// Takes a reprint copy of the document: an allowed copy with a marker yields the document
    /// and the marker's banner and attribution as the annotation; anything else yields nothing.
    /// </summary>
    private async Task<(FinalisedDocumentReceipt Document, string Annotation)?> CopyAsync(FinalisedDocumentReceipt receipt)
    {
        var copy = await reprints.TakeCopyAsync(actor(), receipt.DocumentUid).ConfigureAwait(true);
        // A copy with no document of its own falls back to the receipt passed in. The annotation
        // joins banner and attribution, for example "COPY" and "by Ana" give "COPY  ·  by Ana".
        return copy is { Verdict: ReprintVerdict.Reprinted, Marker: { } marker }
            ? (copy.Value.Document ?? receipt, marker.BannerText + "  ·  " + marker.AttributionText)
            : null;
    }
}
