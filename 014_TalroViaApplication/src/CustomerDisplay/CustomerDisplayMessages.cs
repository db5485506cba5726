using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// A single line on the customer-facing display (the second screen pointed at the shopper). Carries just
/// what a shopper reads at the till: the product name, how much they are getting, the unit price, and the
/// line total. Deliberately small and free of anything an operator would call internal (an ID, a tax
/// code, a cost) - the display is the one surface we put in front of the shopper, so it shows only the
/// bill.
/// </summary>
/// <param name="ProductName">The product being bought, as the shopper knows it.</param>
/// <param name="Quantity">How much - e.g. 2<c>ea</c> or 1.250<c>kg</c>.</param>
/// <param name="UnitPrice">The per-unit price.</param>
/// <param name="LineTotal">What the line costs at that quantity.</param>
/// <param name="IsMeasurable"><c>true</c> when the quantity came off a measuring instrument (a weighed
/// line).</param>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayLine(
    string ProductName,
    Quantity Quantity,
    Money UnitPrice,
    Money LineTotal,
    bool IsMeasurable)
{
    /// <summary>The packaging unit the line is sold in - "pcs", "box", "kg". Empty when unstated; the rail
    /// then shows just the quantity.</summary>
    public string PackUnit { get; init; } = string.Empty;

    /// <summary>The line-level discount, or <c>null</c> when the line carries none.</summary>
    public Money? Discount { get; init; }

    /// <summary>The line's tax portion, or <c>null</c> when tax is not itemised.</summary>
    public Money? Tax { get; init; }

    /// <summary>The amount the shopper saves by buying this line at its price instead of the maximum
    /// retail price, or <c>null</c> when there is no saving to show.</summary>
    public Money? MrpSaving { get; init; }

    // --- Graphical-rail fields ---

    /// <summary>The line amount before any discount. Null when the line carries no discount.</summary>
    public Money? AmountBeforeDiscount { get; init; }

    /// <summary>The line amount after the discount. Null when the line carries no discount.</summary>
    public Money? AmountAfterDiscount { get; init; }

    /// <summary>The image initials when the line has no product photo. Empty when unset.</summary>
    public string Initials { get; init; } = string.Empty;

    /// <summary>The image tile colour when the line has no product photo; "slate" unless set.</summary>
    public string TileColour { get; init; } = "slate";

    /// <summary>The sold unit's serial - last 4 characters only. Empty when the line is not serialized or
    /// no serial was captured.</summary>
    public string? SerialLast4 { get; init; } = string.Empty;

    /// <summary>The sold item's warranty, in months from the sale. Null when the line carries no
    /// warranty.</summary>
    public int? WarrantyMonths { get; init; }

    /// <summary>The line's device descriptor carried onto the display. Null when the line has no
    /// device.</summary>
    public LineDevice? Device { get; init; }

    /// <summary>The hash of the line's product photo. Empty when the product has no photo.</summary>
    public string? ImageHash { get; init; } = string.Empty;
}

/// <summary>
/// One tender line already confirmed - the payment method and the amount taken in it.
/// </summary>
/// <param name="Method">The payment method name (cash, card, transfer, ...).</param>
/// <param name="Amount">What was taken in this method.</param>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayPaid(string Method, Money Amount);

/// <summary>
/// The tender state of an in-progress sale - the balance still due, the payments already confirmed, and
/// the payment being keyed in, if any. Equality compares the confirmed payments by content.
/// </summary>
/// <param name="BalanceDue">What remains to be tendered.</param>
/// <param name="Paid">The payments already confirmed, in order - empty until the first succeeds.</param>
/// <param name="PayingNow">The method currently being keyed in, or null when no payment is being keyed
/// in.</param>
/// <param name="Received">What the customer just handed over, or null when not known.</param>
/// <param name="ChangeDue">The change due to the customer, or null when not known.</param>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayTender(
    Money BalanceDue,
    IReadOnlyList<CustomerDisplayPaid> Paid,
    string? PayingNow,
    Money? Received,
    Money? ChangeDue)
{
    /// <summary>
    /// Replaces the record's generated equality, which would compare the Paid list by reference, so
    /// two tenders built from separately created lists of the same payments would count as
    /// different. SequenceEqual compares the payments in order using CustomerDisplayPaid's own
    /// value equality, so the same payments in a different order are not equal. Paid must not be
    /// null on either side, or the comparison throws.
    /// </summary>
    public bool Equals(CustomerDisplayTender? other) =>
        other is not null
        && BalanceDue.Equals(other.BalanceDue)
        && string.Equals(PayingNow, other.PayingNow, StringComparison.Ordinal)
        && Nullable.Equals(Received, other.Received)
        && Nullable.Equals(ChangeDue, other.ChangeDue)
        && Paid.SequenceEqual(other.Paid);

    /// <summary>
    /// Hashes only the count of Paid, not its contents, so the hash stays consistent with the
    /// content-based Equals: equal sequences always have equal counts. Tenders whose payment lists
    /// differ only in content share a hash and are told apart by Equals. For example, [cash 10] and
    /// [card 10] both contribute 1.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(BalanceDue, PayingNow, Received, ChangeDue, Paid.Count);
}

/// <summary>
/// The paid sale, once the last payment confirms - the change handed back, every payment tendered, and
/// the sale's reference. Equality compares the payments by content.
/// </summary>
/// <param name="ChangeDue">The change handed back.</param>
/// <param name="Received">Every payment tendered, in order.</param>
/// <param name="SaleNumber">The sale's own number.</param>
/// <param name="At">When the sale completed.</param>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayCompleted(
    Money ChangeDue,
    IReadOnlyList<CustomerDisplayPaid> Received,
    string SaleNumber,
    DateTimeOffset? At)
{
    /// <summary>How the sale was paid, shown on the completed state's receipt. Empty when unstated; the
    /// rail then shows only the totals, no method line.</summary>
    public string PaidBy { get; init; } = string.Empty;

    /// <summary>
    /// Replaces the generated equality for the same reason as the tender's: Received is compared by
    /// content and in order, not by list reference. PaidBy is declared outside the positional
    /// parameters but is still part of equality. For DateTimeOffset, == compares the instant, so
    /// the same moment written with different offsets counts as equal. Two null values of At are
    /// also equal.
    /// </summary>
    public bool Equals(CustomerDisplayCompleted? other) =>
        other is not null
        && ChangeDue.Equals(other.ChangeDue)
        && string.Equals(SaleNumber, other.SaleNumber, StringComparison.Ordinal)
        && string.Equals(PaidBy, other.PaidBy, StringComparison.Ordinal)
        && At == other.At
        && Received.SequenceEqual(other.Received);

    /// <summary>
    /// Must stay in step with Equals. DateTimeOffset hashes by instant, which matches the ==
    /// comparison above. Received contributes only its count, so the hash never depends on the
    /// payment contents that Equals compares. Any field added to Equals should also be added here,
    /// or at least left out of both.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(ChangeDue, SaleNumber, At, Received.Count, PaidBy);
}
