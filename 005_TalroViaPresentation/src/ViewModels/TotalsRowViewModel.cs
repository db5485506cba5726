using MMONEY = TalroVia.Core.Monetary.Money;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One line of the totals ladder — a monetary fact with its own label key, amount and
/// currency affix. The row optionally carries a label value dictionary so the label can name
/// extra details; <see cref="IsDiscount"/> marks the discount rows.</summary>
public sealed class TotalsRowViewModel : LocalisedViewModel
{
    private readonly ResourceKey labelKey;
    private readonly IReadOnlyDictionary<string, string>? labelValues;

    /// <summary>The amount without the currency symbol, as <see cref="IValueFormatter.AmountPlain"/>
    /// yields it; empty when no amount is known.</summary>
    public string AmountPlainText { get; private set; } = string.Empty;

    /// <summary>The profile's currency affix; empty when no amount is known.</summary>
    public string CurrencyAffix { get; private set; } = string.Empty;

    /// <summary>A monetary fact — <c>null</c> renders as the empty string.</summary>
    public TotalsRowViewModel(ILocaliser localiser, IValueFormatter formatter,
        ResourceKey labelKey, MMONEY? amount, bool alwaysShown = false, bool isDominant = false,
        IReadOnlyDictionary<string, string>? labelValues = null)
    {
        // Both services are used by every later re-resolve, so a missing one fails here instead of
        // on the first language change.
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        Localiser = localiser;
        Formatter = formatter;
        this.labelKey = labelKey;
        this.labelValues = labelValues;
        Amount = amount;
        this.AlwaysShown = alwaysShown;
        this.IsDominant = isDominant;
        // Label and AmountText start empty only so they are non-null before Resolve fills them in
        // the next step.
        this.Label = string.Empty;
        this.AmountText = string.Empty;
        this.Resolve();
    }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>The row's raw monetary fact; <c>null</c> while no amount is known.</summary>
    public MMONEY? Amount { get; }

    /// <summary>
    /// True keeps the row on screen even while its amount is null or zero.
    /// </summary>
    public bool AlwaysShown { get; }

    public bool IsDominant { get; }

    /// <summary>
    /// A null amount and a zero amount both hide the row unless AlwaysShown is set; a non-zero
    /// amount always shows it.
    /// </summary>
    public bool IsVisible => this.AlwaysShown || this.Amount is { IsZero: false };

    /// <summary>A discount row.</summary>
    public bool IsDiscount => this.labelKey == StringKeys.SalesTotalsItemDiscounts
        || this.labelKey == StringKeys.SalesTotalsMrpDiscount
        || this.labelKey == StringKeys.SalesTotalsInvoiceDiscount
        || this.labelKey == StringKeys.SalesTotalsGroupDiscount;

    /// <summary>The row's displayed label.</summary>
    public string Label { get; private set; }

    /// <summary>The row's displayed amount text (empty when no fact is known yet).</summary>
    public string AmountText { get; private set; }

    /// <summary>
    /// Runs from the constructor and again on relocalisation, so all four display strings must be
    /// rebuilt from the stored key, values and amount each time.
    /// </summary>
    protected override void Resolve()
    {
        // With label values the localiser gets the dictionary so the label text can name the extra
        // details; without them the plain key is used.
        this.Label = this.labelValues is null
            ? this.Localiser.Text(this.labelKey)
            : this.Localiser.Text(this.labelKey, this.labelValues);
        this.AmountText = this.Amount is { } amount ? SalesText.Amount(this.Formatter, amount) : string.Empty;
        this.AmountPlainText = this.Amount is { } plain ? this.Formatter.AmountPlain(plain) : string.Empty;
        // The affix is blanked together with the two amount texts, so a row with no amount shows
        // neither a number nor a currency symbol.
        this.CurrencyAffix = this.Amount is null ? string.Empty : this.Formatter.Profile.Decoration.Affix;
    }
}

/// <summary>Ladder inputs for one sale's presentation — the totals, the cashier's discount picks
/// and the payment figures. Each value is null while it is not known.</summary>
public sealed record TotalsLadderParts
{
    /// <summary>Σ item discounts.</summary>
    public MMONEY? ItemDiscounts { get; init; }

    /// <summary>The cashier's invoice-discount pick.</summary>
    public MMONEY? InvoiceDiscount { get; init; }

    /// <summary>The cashier's group-discount pick.</summary>
    public MMONEY? GroupDiscount { get; init; }

    /// <summary>The customer group discount, when one applied.</summary>
    public CustomerGroupDiscount? CustomerGroup { get; init; }

    /// <summary>Σ campaign promotion notes.</summary>
    public MMONEY? Promotions { get; init; }

    /// <summary>The sale's MRP discount.</summary>
    public MMONEY? MrpDiscount { get; init; }

    /// <summary>The taxable amount.</summary>
    public MMONEY? TaxableAmount { get; init; }

    /// <summary>The service charge.</summary>
    public MMONEY? ServiceCharge { get; init; }

    /// <summary>The delivery charge.</summary>
    public MMONEY? DeliveryCharge { get; init; }

    /// <summary>The tendered amount.</summary>
    public MMONEY? AmountReceived { get; init; }

    /// <summary>The change-back amount.</summary>
    public MMONEY? ChangeDue { get; init; }

    /// <summary>The outstanding amount.</summary>
    public MMONEY? Outstanding { get; init; }
}
