namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;

using TalroVia.Application.Printing;
using TalroVia.Application.Sales;

using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    /// <summary>The receipt printers a copy can go to; none when they cannot be listed.</summary>
    private static IReadOnlyList<CompletionReceiptPrinter> AskForPrinters(ICompletionDocuments? documents)
    {
        if (documents is null)
        {
            return Array.Empty<CompletionReceiptPrinter>();
        }

        try
        {
            // Any listing failure short of out of memory leaves no printers, so the receipt row
            // shows as unavailable instead of breaking the screen.
            return documents.ReceiptPrinters();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return Array.Empty<CompletionReceiptPrinter>();
        }
    }

    /// <summary>
    /// The invoice printer's name, or <c>null</c> when there is none, so there is nothing
    /// invoice-shaped to print.
    /// </summary>
    private static string? AskForInvoicePrinter(ICompletionDocuments? documents)
    {
        if (documents is null)
        {
            return null;
        }

        try
        {
            string? name = documents.InvoicePrinterName();
            // An empty name counts as no invoice printer, the same as null.
            return name is { Length: > 0 } ? name : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return null;
        }
    }

    /// <summary>Receipt outcomes name the printer that took it.</summary>
    private string ReceiptSent(string printer)
        => _localiser.Text(
            PaymentStringKeys.CompletionOutcomeReceipt,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["printer"] = printer,
            });
}
