using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>
/// One cashier's answer about discounts - what the cart asked, and what it
/// then applied to the lines. The difference is itself information, because
/// "we asked and you refused" audits differently than "nobody asked".
/// </summary>
/// <param name="Asked">
/// What the cart offered the cashier - every <b>source</b> present on the
/// bill or one of its lines, <see cref="DiscountSources.LineDiscount"/> and
/// <see cref="DiscountSources.GroupDiscount"/> included.
/// </param>
/// <param name="Applied">
/// The sources the cashier chose to keep. A source can be asked and refused
/// while another is applied: a cashier keeps the line discount and declines
/// the promotion.
/// </param>
/// <param name="BillDeclined">
/// The cashier refused the **bill's** discounts - an **answer**, not an
/// omission. It is stored so the audit shows "declined", not "never asked".
/// </param>
public readonly record struct DiscountChoice(
    DiscountSources Asked,
    DiscountSources Applied,
    bool BillDeclined = false)
{
    /// <summary>Nothing present - there was nothing to decide.</summary>
    public static DiscountChoice None => default;

    /// <summary>True when a source was offered to the cashier and answered.</summary>
    public bool WasAsked => Asked != DiscountSources.None;

    // -- Persistence ---------------------------------------------------

    private const int AppliedMask = 0b1111;
    /// <summary>
    /// Asked sits in bits 4-7 above Applied in bits 0-3, so each set has four bits; a source flag
    /// above 0b1000 would not survive a round trip.
    /// </summary>
    private const int AskedShift = 4;
    /// <summary>
    /// Bit 8 holds the declined bill, just past the Asked nibble.
    /// </summary>
    private const int BillDeclinedBit = 1 << 8;
    private const int StoredMask = 0b1_1111_1111; // nine bits

    /// <summary>
    /// Decodes a stored answer. Anything outside the nine stored bits, or a
    /// value that names no source at all, is not an answer.
    /// </summary>
    public static DiscountChoice FromStored(int stored)
    {
        // Zero, negatives and anything past nine bits decode to None, so a damaged or foreign
        // value reads as "never asked" and never as a partial answer.
        if (stored <= 0 || stored > StoredMask)
        {
            return None;
        }

        // An answer must name a source: BillDeclined with nothing Asked and
        // nothing Applied is not an answer.
        if ((stored & 0xFF) == 0)
        {
            // Only bit 8 set (256) would decode to a declined bill with no sources, so it is
            // treated as no answer at all.
            return None;
        }

        // Example: 0b0111_0011 (115) decodes as Asked 7 and Applied 3 with the bill not declined,
        // and ToStored gives 115 back.
        return new DiscountChoice(
            (DiscountSources)((stored >> AskedShift) & AppliedMask),
            (DiscountSources)(stored & AppliedMask),
            (stored & BillDeclinedBit) != 0);
    }

    /// <summary>
    /// Encodes <c>(stored &gt;&gt; 4) &amp; 0xF</c> = Asked and
    /// <c>stored &amp; 0xF</c> = Applied, with bit 8 for a declined bill, so
    /// reading it back is a decode.
    /// </summary>
    public int ToStored() =>
        ((int)Asked << AskedShift) | (int)Applied | (BillDeclined ? BillDeclinedBit : 0);
}

/// <summary>
/// The arbitration between the discount sources present on a line.
/// <para/>
/// One rule, not one per source:
/// <list type="bullet">
///   <item>a promotion on its own, or a line and a group discount without a
///     promotion - <b>no question</b>;</item>
///   <item>a promotion together with a line or group discount - the inputs
///     conflict, so the cashier answers <b>once</b>.</item>
/// </list>
/// An answer covers a set of sources: a promotion added to a line already
/// answered without one asks again with the whole set.
/// </summary>
public static class DiscountStacking
{
    /// <summary>
    /// The sources present on a line's price input: a promotion, the line's
    /// own discount, and the group discount.
    /// <para/>
    /// <paramref name="groupPercentageGivesDiscount"/> is decided by the
    /// caller. The group discount does not count on a line whose discount is
    /// prohibited, nor on a condition-priced line - the condition discount is
    /// <b>policy, not the cashier's standing discount</b>.
    /// </summary>
    public static DiscountSources PresentSources(CartLineInput line, bool groupPercentageGivesDiscount)
    {
        ArgumentNullException.ThrowIfNull(line);

        // Each source is checked on its own, so any mix of the three can come back, and a line
        // with none returns None.
        var present = DiscountSources.None;

        if (line.Promotion is not null)
        {
            present |= DiscountSources.PromotionOffer;
        }

        if (!line.Discount.IsNone)
        {
            present |= DiscountSources.LineDiscount;
        }

        // The group discount counts only when the caller says it applies, the line allows
        // discounts and the price is not condition-based.
        if (groupPercentageGivesDiscount
            && !line.DiscountProhibited
            && line.PriceSource is not PriceSource.Condition)
        {
            present |= DiscountSources.GroupDiscount;
        }

        return present;
    }

    /// <summary>True when a promotion is present together with a line or group discount.</summary>
    public static bool IsConflict(DiscountSources present) =>
        present.HasFlag(DiscountSources.PromotionOffer)
        && (present & (DiscountSources.LineDiscount | DiscountSources.GroupDiscount)) != 0;

    /// <summary>
    /// Whether the set as it stands is what the cashier accepted: the present
    /// set is a conflict, equals the asked set, and a non-empty part of it was
    /// applied.
    /// </summary>
    public static bool IsActive(DiscountChoice choice, DiscountSources present) =>
        choice.Applied != DiscountSources.None
        && choice.Asked == present
        && IsConflict(present);

    /// <summary>
    /// True when the cart must surface the cashier's choice: the present
    /// sources conflict <b>and</b> no answer covers this exact set. An
    /// answer - taken OR declined - is for a set; a changed set asks again.
    /// </summary>
    public static bool NeedsQuestion(DiscountChoice choice, DiscountSources present) =>
        IsConflict(present) && choice.Asked != present;
}
