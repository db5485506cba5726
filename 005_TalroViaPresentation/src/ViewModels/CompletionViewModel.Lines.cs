namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;

using TalroVia.Application.Printing;
using TalroVia.Application.Sales;

using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    public string HeroLabel { get; private set; }
    public string HeroText { get; private set; }
    public string HeroFigureText { get; private set; }
    public string CurrencyAffix { get; private set; }
    public string SaleNumberText { get; private set; }
    public string PaymentSummaryText { get; private set; }

    public bool HasPaymentSummary => PaymentSummaryText.Length > 0;

    public bool HasSaleNumber => SaleNumberText.Length > 0;

    /// <summary>Nothing was taken for the sale: it stands on the customer's account.</summary>
    public bool IsOnCredit => _completion.Receipt is { Payments.Count: 0, Outstanding.ScaledUnits: > 0 };

    /// <summary>Empty leaves the time row out.</summary>
    public string TimeText { get; private set; }

    public bool HasTime => TimeText.Length > 0;

    public bool HasDestinations => _documents is not null;

    /// <summary>
    /// One printer gives a single receipt row; two or more list the receipt once per printer.
    /// </summary>
    public bool ChoosesPrinter => _printers.Count >= 2;

    public bool IsResolved => !IsPicking;

    /// <summary>Whether the cashier is still choosing what to produce: a live row is selected.</summary>
    public bool IsPicking => HasDestinations && _selected is { } selected && IsLiveRow(selected);

    /// <summary>Whether any row can still be produced.</summary>
    public bool HasLiveRows => HasDestinations && Order.Any(IsLiveRow);

    public bool IsBusy => _busy;

    public string OutcomeText { get; private set; }

    public bool HasOutcome => OutcomeText.Length > 0;

    public bool IsOutcomeProblem => HasOutcome && _outcomeIsProblem;

    public bool IsOutcomeSuccess => HasOutcome && !_outcomeIsProblem;

    public string PrintOutcome { get; private set; }

    public bool HasPrintOutcome => PrintOutcome.Length > 0;

    public string ChooseHint { get; private set; }
    public string SkipPrefix { get; private set; }
    public string SkipSuffix { get; private set; }
    public string EscNote { get; private set; }
    public string EnterKeystroke { get; private set; }
    public string EscapeKeystroke { get; private set; }
    public string UpArrowLabel { get; private set; }
    public string DownArrowLabel { get; private set; }
    public string NewSaleLabel { get; private set; }
    public string SkipLabel { get; private set; }

    /// <summary>The rail's main button: skip while nothing has been produced yet and a row is
    /// still being picked, else the new sale.</summary>
    public string RailActionLabel => !IsPicking || _produced.Count != 0 ? NewSaleLabel : SkipLabel;

    /// <summary>
    /// Escape skips while picking; after that the main key starts the next sale.
    /// </summary>
    public string RailActionKeystroke => IsPicking ? EscapeKeystroke : MainKeystroke;

    /// <summary>The key that takes the change and opens the next sale.</summary>
    public string MainKeystroke => _mainKeystroke.Length > 0 ? _mainKeystroke : EnterKeystroke;
}
