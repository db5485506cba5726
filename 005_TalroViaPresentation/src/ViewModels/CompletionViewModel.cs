namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;

using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

/// <summary>
/// What the cashier does once a sale has been taken, on the completion screen.
///
/// Two printed destinations - the customer receipt and the A4 invoice - and two WhatsApp formats.
/// Each destination is produced once; a failure here is shown and the cashier moves on.
/// </summary>
public sealed partial class CompletionViewModel : LocalisedViewModel
{
    private const Symbol PaymentIcon = (Symbol)375;
    private const Symbol KhataIcon = (Symbol)603;
    private const Symbol ReceiptIcon = (Symbol)239;
    private const Symbol InvoiceIcon = (Symbol)1670;
    private const Symbol WhatsAppIcon = (Symbol)78;

    private readonly ILocaliser _localiser;
    private readonly IValueFormatter _formatter;
    private readonly SaleCompletionResult _completion;
    private readonly Money _changeDue;
    private readonly ICompletionDocuments? _documents;
    private readonly Func<string, Symbol>? _methodIcon;
    private readonly bool _hasReceiptPrinter;
    private readonly string? _invoicePrinter;
    private readonly IReadOnlyList<CompletionReceiptPrinter> _printers;
    private Guid? _selectedPrinter;

    /// <summary>
    /// The printer the receipt was printed on. <c>null</c> before the receipt has been printed.
    /// </summary>
    private Guid? _receiptPrintedOn;

    private readonly string _mainKeystroke;
    private CompletionDestination? _selected;
    private bool _busy;
    private Func<string>? _outcome;
    private bool _outcomeIsProblem;

    /// <summary>The WhatsApp copy whose share prompt is open, if one is.</summary>
    private CompletionDestination? _sharing;

    /// <summary>
    /// Which row the share prompt is on. The slot past the last number is new-number entry.
    /// </summary>
    private int _shareSelection;

    private bool _shareInvalid;

    /// <summary>Name of the printer the last copy was sent to.</summary>
    private string _attemptedPrinterName = string.Empty;

    /// <summary>Destinations that have already produced their copy.</summary>
    private readonly HashSet<CompletionDestination> _produced = new();

    private CompletionShareContext _shareContext = new(Array.Empty<string>(), string.Empty, string.Empty);
    private string _shareNumberText = string.Empty;
    private string _shareMessage = string.Empty;

    /// <summary>Everything the cashier can produce, in the order they are listed.</summary>
    public IReadOnlyList<CompletionDestinationRowViewModel> Destinations { get; private set; }
        = Array.Empty<CompletionDestinationRowViewModel>();

    /// <summary>What fell to a payment method, one line per method used.</summary>
    public IReadOnlyList<CompletionPaymentLineViewModel> PaidLines { get; private set; }
        = Array.Empty<CompletionPaymentLineViewModel>();

    public string ReturnHeading { get; private set; } = string.Empty;

    public IReadOnlyList<CompletionReturnLineViewModel> ReturnLines { get; private set; }
        = Array.Empty<CompletionReturnLineViewModel>();

    public string ReturnTaxLabel { get; private set; } = string.Empty;
    public string ReturnTaxText { get; private set; } = string.Empty;
    public string ReturnTotalLabel { get; private set; } = string.Empty;
    public string ReturnTotalText { get; private set; } = string.Empty;

    public IReadOnlyList<CompletionDocumentLinkViewModel> DocumentLinks { get; private set; }
        = Array.Empty<CompletionDocumentLinkViewModel>();

    public string CreditHeading { get; private set; } = string.Empty;
    public string CreditLine { get; private set; } = string.Empty;

    /// <param name="returned">
    /// What the return put on this receipt. <c>null</c> for a sale.
    /// </param>
    /// <param name="mainKeystroke">
    /// The key the right panel's main button is labelled with; empty falls back to
    /// <see cref="EnterKeystroke"/>.
    /// </param>
    public CompletionViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        SaleCompletionResult completion,
        Money changeDue,
        ICompletionDocuments? documents = null,
        Func<string, Symbol>? methodIcon = null,
        ReturnCompletionFacts? returned = null,
        string mainKeystroke = "")
    {
        // Only these two are checked; completion may be null or carry no receipt, and the rest are
        // optional.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        // Set before it is read: what follows is chosen on what the receipt did.
        _return = returned;
        // A null keystroke is kept as empty so MainKeystroke falls back to EnterKeystroke rather
        // than failing on Length.
        _mainKeystroke = mainKeystroke ?? string.Empty;

        _localiser = localiser;
        _formatter = formatter;
        _completion = completion;
        _changeDue = changeDue;
        // No receipt, nothing to produce a copy from - so no rows.
        _documents =
            completion.Receipt is null
            ? null
            : documents;
        _methodIcon = methodIcon;
        // Both printer lookups go through _documents, not the argument, so a completion without a
        // receipt lists no printers even when documents were passed.
        _printers = AskForPrinters(_documents);
        _hasReceiptPrinter = _printers.Count > 0;
        // The first listed printer starts selected only when there are at least two; with one
        // printer the receipt row carries no printer and _selectedPrinter stays null.
        _selectedPrinter = ChoosesPrinter ? _printers[0].Uid : null;
        // The receipt printer is selected first when there is one; otherwise the invoice, if it
        // has a printer, and else WhatsApp.
        _invoicePrinter = AskForInvoicePrinter(_documents);
        // An edition without the digital receipt feature has only the receipt in Order, so the
        // receipt is selected even with no printer; IsLiveRow then rejects it and nothing is
        // picked.
        _selected =
            _hasReceiptPrinter || !Order.Contains(CompletionDestination.Invoice) ? CompletionDestination.Receipt
            : _invoicePrinter is not null ? CompletionDestination.Invoice
                                           : CompletionDestination.WhatsAppPdf;

        OpenFromHandoff();

        // Every display string starts empty so Refresh can fill them from the localiser; the Has*
        // properties read Length and would throw on null.
        HeroLabel = string.Empty;
        HeroText = string.Empty;
        HeroFigureText = string.Empty;
        CurrencyAffix = string.Empty;
        SaleNumberText = string.Empty;
        PaymentSummaryText = string.Empty;
        TimeText = string.Empty;
        NewSaleLabel = string.Empty;
        SkipLabel = string.Empty;
        PrintOutcome = string.Empty;
        OutcomeText = string.Empty;
        ChooseHint = string.Empty;
        SkipPrefix = string.Empty;
        SkipSuffix = string.Empty;
        EscNote = string.Empty;
        EnterKeystroke = string.Empty;
        EscapeKeystroke = string.Empty;
        UpArrowLabel = string.Empty;
        DownArrowLabel = string.Empty;
        ReceiptHeading = string.Empty;
        SubtotalLabel = string.Empty;
        SubtotalText = string.Empty;
        DiscountLabel = string.Empty;
        DiscountText = string.Empty;
        TaxLabel = string.Empty;
        TaxText = string.Empty;
        TotalLabel = string.Empty;
        TotalText = string.Empty;
        PaidHeading = string.Empty;
        ChangeGivenLabel = string.Empty;
        ChangeGivenText = string.Empty;
        // Refresh runs last, once the selection, printers and return facts above are all set.
        Refresh();
    }

    /// <summary>Produces the selected row; nothing when no row is selected.</summary>
    public Task PerformSelectedAsync()
        => _selected is CompletionDestination destination
            ? PerformAsync(destination, null)
            : Task.CompletedTask;

    /// <summary>
    /// True only for a printer in the listed set that is marked default; an unknown id gives false.
    /// </summary>
    private bool IsDefaultPrinter(Guid printer)
        => _printers.Any(listed => listed.Uid == printer && listed.IsDefault);

}
