namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;

using TalroVia.Application.Printing;
using TalroVia.Application.Sales;

using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    /// <summary>
    /// Opens the share prompt for a WhatsApp copy, with the customer's numbers on file and a
    /// message pre-filled for what is being sent. A lookup that fails leaves only the cashier's
    /// own entry.
    /// </summary>
    private void OpenSharePrompt(CompletionDestination destination, FinalisedDocumentReceipt receipt)
    {
        try
        {
            // Only reached with documents present; a failing lookup leaves no numbers and empty
            // names, and only the new-number entry.
            _shareContext = _documents!.ShareContext(receipt);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _shareContext = new CompletionShareContext(Array.Empty<string>(), string.Empty, string.Empty);
        }

        _sharing = destination;
        // The selection starts on the first number on file, or on the new-number entry when there
        // are none.
        _shareSelection = 0;
        _shareNumberText = string.Empty;
        _shareInvalid = false;

        // A voucher message is used only when the return gave store credit; otherwise the sale or
        // return totals go out.
        StoreCreditGiven? gift = HasVoucher ? _return?.Credit : null;

        // The message says what went out: the sale's totals, or the store credit the return gave.
        _shareMessage = gift is null
            ? _localiser.Text(
                IsReturn ? ReturnFlowStringKeys.ShareMessage
                : _shareContext.BusinessName.Length > 0 ? PaymentStringKeys.CompletionShareDefaultMessage
                : PaymentStringKeys.CompletionShareDefaultMessageNoShop,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["business"] = _shareContext.BusinessName,
                    ["number"] = receipt.BusinessNumber,
                    ["total"] = SalesText.Amount(_formatter, receipt.Totals.Total),
                })
            : _localiser.Text(
                gift.CustomerName.Length > 0
                    ? gift.LastDay is null
                        ? StoreCreditStringKeys.ShareMessageNone
                        : StoreCreditStringKeys.ShareMessageUntil
                    : gift.LastDay is null
                        ? StoreCreditStringKeys.ShareMessageNoneAnonymous
                        : StoreCreditStringKeys.ShareMessageUntilAnonymous,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["customer"] = gift.CustomerName,
                    ["amount"] = _formatter.AmountPlain(gift.Amount),
                    ["shop"] = _shareContext.BusinessName,
                    ["date"] = gift.LastDay is { } day ? _formatter.BusinessDate(day) : string.Empty,
                });

        Refresh();
    }

    /// <summary>Whether the share prompt (the number to send the document to) is open over the screen.</summary>
    public bool IsSharePromptOpen => _sharing is not null;

    /// <summary>Whether there is change to give back: a positive amount due to the customer.</summary>
    public bool HasChangeDue => _changeDue.ScaledUnits > 0;
}
