/*
 * Produces output for a FinalisedDocumentReceipt in three ways: on one receipt printer chosen by
 * Guid, at a CompletionDestination, or shared with a phone number and message, with the form
 * picked by a jpg flag. It also lists receipt printers, names the invoice printer and builds a
 * share context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Sales;

public interface ICompletionDocuments
{
    /// <summary>
    /// The printer queries are synchronous, unlike the three producing methods, which all return a
    /// Task of CompletionDocumentResult.
    /// </summary>
    bool HasReceiptPrinter();

    IReadOnlyList<CompletionReceiptPrinter> ReceiptPrinters();

    Task<CompletionDocumentResult> ProduceReceiptOnAsync(
        FinalisedDocumentReceipt receipt,
        Guid printerUid);

    string InvoicePrinterName();

    Task<CompletionDocumentResult> ProduceAsync(
        CompletionDestination destination,
        FinalisedDocumentReceipt receipt);

    CompletionShareContext ShareContext(FinalisedDocumentReceipt receipt);

    Task<CompletionDocumentResult> ShareAsync(
        FinalisedDocumentReceipt receipt,
        bool jpg,
        string phone,
        string message);
}
