/*
 * Declares how documents for a finalised receipt are produced: printed on a chosen receipt
 * printer, produced for a completion destination, or shared with a phone number and a message.
 * Each producing call is asynchronous and yields a CompletionDocumentResult. The outcome enum
 * separates done, no printer and failed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroVia.Application.Printing;

namespace TalroVia.Presentation.Sales;

public enum CompletionDestination
{
    Receipt = 1,
    Invoice = 2,
    WhatsAppPdf = 3,
    WhatsAppJpg = 4,
}

public enum CompletionDocumentOutcome
{
    Done = 1,
    NoPrinter = 2,
    Failed = 3,
}

public interface ICompletionDocuments
{
    bool HasReceiptPrinter();

    IReadOnlyList<CompletionReceiptPrinter> ReceiptPrinters();

    Task<CompletionDocumentResult> ProduceReceiptOnAsync(FinalisedDocumentReceipt receipt, Guid printerUid);

    string InvoicePrinterName();

    Task<CompletionDocumentResult> ProduceAsync(CompletionDestination destination, FinalisedDocumentReceipt receipt);

    CompletionShareContext ShareContext(FinalisedDocumentReceipt receipt);

    Task<CompletionDocumentResult> ShareAsync(FinalisedDocumentReceipt receipt, bool jpg, string phone, string message);
}
