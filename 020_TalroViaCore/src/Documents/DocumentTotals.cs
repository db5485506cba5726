using TalroVia.Core.Monetary;

namespace TalroVia.Core.Documents;

/// <summary>
/// The named monetary parts of a document, interlocked so that they add up to its total.
/// Nothing records a figure the parts do not add up to.
/// </summary>
/// <remarks>
/// <para>
/// <b>Sign convention.</b> Every component is signed as it enters the sum. <see cref="Discounts"/> are
/// negative, because a discount reduces the amount; every other part is zero or more, except the
/// rounding residue, which takes either sign. A document whose parts do not sum to the total it states
/// is refused (<see cref="DocumentIdentityException"/>).
/// </para>
/// <para>
/// <b>Deliberately not parts: the two money fields on the document row.</b> <c>LinesTotal</c> is wider
/// than the line subtotal — it is the sum of the line totals, which include each line's tax and its
/// discount — so it is one input to <see cref="LineSubtotal"/>, not a part of the sum. Its successor
/// split, <c>line_net_total</c>, is tax inclusive. <c>payment_amount</c> is the money received, which
/// records its own settlement contract; adding it to the sum would make overpayment unstateable. Both
/// are therefore kept alongside these numbers rather than inside them.
/// </para>
/// <para>
/// <b>The rounding residue has no identity rule backing it.</b>
/// <see cref="RoundOff"/> is carried here as a field and summed, but the grand total that finalisation
/// is meant to record has no specified source. <b>This type does not invent one.</b>
/// </para>
/// </remarks>
public sealed record DocumentTotals
{
    /// <summary>
    /// Builds the totals from their parts, taking an omitted part as zero.
    /// </summary>
    /// <remarks>
    /// Omitting a discount from the sum would fall into discrepancy recovery and record a wrong,
    /// non-zero bounded discrepancy; omitting the rounding residue does the same. They are parameters
    /// with neutral defaults rather than required arguments because a document with neither is the
    /// common case, and the identity gives them a zero rather than allowing them to be unstated.
    /// </remarks>
    /// <param name="lineSubtotal">The net of the lines, before the discounts, taxes and charges below.</param>
    /// <param name="taxes">The tax. Zero or more.</param>
    /// <param name="mode">How the tax was included, which decides how the lines net out to the total. Omitted, the default rounding.</param>
    /// <param name="discounts">The discounts. Zero or less.</param>
    /// <param name="charges">The charges and service fees. Zero or more.</param>
    /// <param name="roundOff">The rounding residue. Takes either sign.</param>
    /// <param name="cashChangeRounding">
    /// The amount a <i>cash</i> settlement rounds away on its way out. It is a
    /// settlement-tender field, not a sum over lines, so it is <b>not</b> one of the named parts and
    /// does not affect whether the identity holds. It is kept here because the money path that carries
    /// these totals carries it too.
    /// </param>
    /// <returns>The totals. The caller checks them (<see cref="Assert"/>).</returns>
    public static DocumentTotals Compute(
        Money lineSubtotal,
        Money taxes,
        RoundingMode mode = default,
        Money? discounts = null,
        Money? charges = null,
        Money? roundOff = null,
        Money? cashChangeRounding = null)
    {
        // The line subtotal's currency is taken as the document's currency. Every other part, and
        // each zero default, is measured against it.
        var currency = lineSubtotal.Currency;
        // The zero is built in that currency, so an omitted part passes the currency check below.
        // A zero in any other currency would be refused like a real amount.
        var zero = Money.Zero(currency);
        var resolvedDiscounts = discounts ?? zero;
        var resolvedCharges = charges ?? zero;
        var resolvedRoundOff = roundOff ?? zero;
        var resolvedChange = cashChangeRounding ?? zero;

        // Every component has to be in one currency for the parts to be comparable at all, and the
        // refusal is a contradiction rather than an argument: a caller who passes euros as the change
        // rounding has mixed two ledgers, and totalling them would be inventing a number.
        RequireSameCurrency(currency, [taxes, resolvedDiscounts, resolvedCharges, resolvedRoundOff, resolvedChange]);

        // A discount is stated as the negative amount it is, not as a positive that will be subtracted.
        // Letting a caller pass a positive twenty and negate it themselves is how a document states a
        // figure with two meanings.
        if (!resolvedDiscounts.IsZero && !resolvedDiscounts.IsNegative)
        {
            // Zero passes the test above, so an omitted or zero discount never reaches this throw;
            // only a positive one does.
            throw new ArgumentOutOfRangeException(
                nameof(discounts),
                resolvedDiscounts.ToString(),
                "A discount is a negative amount; X-INT-09 sums signed components.");
        }

        // The cash change rounding is left out of the sum. Example: subtotal 100.00, discounts
        // -10.00, taxes 13.50, charges 5.00 and round-off -0.50 give 108.00.
        var total = lineSubtotal + resolvedDiscounts + taxes + resolvedCharges + resolvedRoundOff;

        // The total is the sum just taken, so totals built here are balanced by construction, and
        // Assert on them only confirms it. Decimal places come from the currency here, but from
        // the caller in FromStored.
        return new DocumentTotals(
            lineSubtotal,
            resolvedDiscounts,
            taxes,
            resolvedCharges,
            resolvedRoundOff,
            total,
            resolvedChange,
            mode,
            currency.DecimalPlaces);
    }

    /// <summary>
    /// Rebuilds totals from a stored row, where the grand total was written when the document was made
    /// and has not been recomputed, and where the stored sums <b>must</b> satisfy the
    /// identity — so a row that does not is refused by <see cref="Assert"/> rather than trusted, which is
    /// the point of carrying the parts on the row at all.
    /// </summary>
    /// <param name="lineSubtotal">The stored <c>lines_total_value</c>.</param>
    /// <param name="discounts">The stored <c>discount_amt</c>.</param>
    /// <param name="taxes">The stored tax.</param>
    /// <param name="charges">The stored charges.</param>
    /// <param name="roundOff">The stored <c>round_off_value</c>.</param>
    /// <param name="total">The stored <c>grand_total_value</c>.</param>
    /// <param name="cashChangeRounding">The stored tender-change rounding, zero when none was taken.</param>
    /// <param name="mode">How the tax was included.</param>
    /// <param name="decimalPlaces">The document's decimal places (2 at LK).</param>
    /// <returns>The totals. The caller checks them (<see cref="Assert"/>).</returns>
    public static DocumentTotals FromStored(
        Money lineSubtotal,
        Money discounts,
        Money taxes,
        Money charges,
        Money roundOff,
        Money total,
        Money cashChangeRounding,
        RoundingMode mode,
        int decimalPlaces)
    {
        // Unlike Compute, nothing is defaulted or recomputed. The stored total is kept as written,
        // so that Assert compares it with the stored parts.
        var currency = lineSubtotal.Currency;

        // The stored total is checked as well, because here it is an input rather than a sum. A
        // mismatched currency is refused before any arithmetic is attempted.
        RequireSameCurrency(currency, [discounts, taxes, charges, roundOff, total, cashChangeRounding]);

        return new DocumentTotals(lineSubtotal, discounts, taxes, charges, roundOff, total, cashChangeRounding,
            mode, decimalPlaces);
    }

    /// <summary>
    /// Private, so totals come only from Compute or FromStored, and each of those has run the
    /// currency check first.
    /// </summary>
    private DocumentTotals(
        Money lineSubtotal,
        Money discounts,
        Money taxes,
        Money charges,
        Money roundOff,
        Money total,
        Money cashChangeRounding,
        RoundingMode mode,
        int decimalPlaces)
    {
        LineSubtotal = lineSubtotal;
        Discounts = discounts;
        Taxes = taxes;
        Charges = charges;
        RoundOff = roundOff;
        Total = total;
        CashChangeRounding = cashChangeRounding;
        Mode = mode;
        DecimalPlaces = decimalPlaces;
    }

    /// <summary>
    /// The net of the lines before the discounts, taxes and charges above. Not the whole of the
    /// document's subtotal: that is <see cref="ComputedTotal"/>, which is what is compared against
    /// <see cref="Total"/>.
    /// </summary>
    public Money LineSubtotal { get; }

    /// <summary>The discounts, as negative amounts. Zero or less.</summary>
    public Money Discounts { get; }

    /// <summary>The tax.</summary>
    public Money Taxes { get; }

    /// <summary>The charges and service fees. Zero or more.</summary>
    public Money Charges { get; }

    /// <summary>The rounding residue.</summary>
    public Money RoundOff { get; }

    /// <summary>The grand total. This field is what the named parts must sum to.</summary>
    public Money Total { get; }

    /// <summary>
    /// The amount a <i>cash</i> settlement rounded away on its way out. Settlement
    /// state, not a sum over lines, so it is not one of the named parts and does not affect
    /// whether the identity holds. It is end-to-end rather than attached to a payment attempt:
    /// payments are not persisted in Core, so the change rounding a tender took is carried on
    /// the document instead. Zero whenever no cash was taken, or the total needed no rounding.
    /// </summary>
    public Money CashChangeRounding { get; }

    /// <summary>How the tax was included, which decides how the lines net out to <see cref="Total"/>.</summary>
    public RoundingMode Mode { get; }

    /// <summary>The document's decimal places.</summary>
    public int DecimalPlaces { get; }

    /// <summary>The currency every part is in.</summary>
    public Currency Currency => Total.Currency;

    /// <summary>
    /// What the parts sum to. Equal to <see cref="Total"/> by construction for totals built by
    /// <see cref="Compute"/>; a discount-only document has a computed total equal to its discounts —
    /// themselves negative.
    /// </summary>
    public Money ComputedTotal => LineSubtotal + Discounts + Taxes + Charges + RoundOff;

    /// <summary>The grand total less the sum of the parts. Zero when the document is valid.</summary>
    public Money Discrepancy => ComputedTotal - Total;

    /// <summary>Whether the parts add up to the total.</summary>
    public bool IsBalanced => Discrepancy.IsZero;

    /// <summary>
    /// Proves the document satisfies the identity, and refuses when it does not. Refuse, don't force: this
    /// never adjusts a part to make the sum work.
    /// </summary>
    /// <exception cref="DocumentIdentityException">
    /// The parts do not total the stated grand total.
    /// </exception>
    public void Assert()
    {
        // Compares the sum of the parts with the stored total; CashChangeRounding plays no part in
        // it. Example: parts summing to 105.00 against a stated 100.00 give a discrepancy of 5.00
        // and a throw.
        if (!Discrepancy.IsZero)
        {
            throw new DocumentIdentityException(Discrepancy, Total, ComputedTotal);
        }
    }

    /// <summary>
    /// Stops at the first mismatch, so the message names only that currency and the expected one.
    /// </summary>
    private static void RequireSameCurrency(Currency expected, params ReadOnlySpan<Money> amounts)
    {
        foreach (var amount in amounts)
        {
            if (amount.Currency != expected)
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"Every component of a document must be in one currency; found {amount.Currency} alongside {expected}."));
            }
        }
    }
}
