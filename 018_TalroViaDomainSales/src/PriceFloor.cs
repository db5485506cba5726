using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Sales;

/// <summary>
/// The lower limit a line's charge is held to: the minimum unit price over the
/// line's quantity, with an operator's approval of a lower figure carried alongside.
/// </summary>
public readonly partial record struct PriceFloor : IEquatable<PriceFloor>
{
    private PriceFloor(Money? unitMinimum, Money? line, Money? approved)
    {
        UnitMinimum = unitMinimum;
        Line = line;
        Approved = approved;
    }

    public static PriceFloor None => default;

    /// <summary>Whether the line has a floor at all: <see cref="None"/> has none.</summary>
    public bool HasFloor => Line is not null;

    /// <summary>The per-unit minimum the line floor is derived from.</summary>
    public Money? UnitMinimum { get; }

    /// <summary>The unit minimum over the quantity, rounded the way the line's own totals are.</summary>
    public Money? Line { get; }

    /// <summary>
    /// The line figure the operator has approved below the floor.
    /// </summary>
    public Money? Approved { get; }

    /// <summary>
    /// The floor an adjustment is held to — the approval when it is below the line's own floor,
    /// else the line's floor.
    /// </summary>
    public Money? Standing => Approved is { } approved && approved < Line ? approved : Line;

    /// <summary>
    /// The per-unit minimum — the device's, or the product's where the device has none.
    /// </summary>
    public static Money? UnitMinimumOf(LineDevice? device, Money? productMinimum)
    {
        // A device minimum wins even when higher than the product's.
        return device?.MinimumPrice is { } deviceMinimum
            ? deviceMinimum
            : productMinimum;
    }

    /// <returns>None when there is no minimum to floor at.</returns>
    public static PriceFloor For(Money? unitMinimum, Quantity quantity, RoundingMode mode)
    {
        if (unitMinimum is not { } minimum)
        {
            return None;
        }

        // Rounded with the same mode as the line totals, so the floor and the figures it is
        // compared with agree on the last digit.
        var line = minimum.Multiply(quantity.ToDecimal(), mode).RoundLineTotal(mode)!.Value;

        return new PriceFloor(minimum, line, null);
    }

    /// <summary>The floor over a live line — the operator's approval carried.</summary>
    public static PriceFloor For(CartLineInput line, RoundingMode mode)
    {
        ArgumentNullException.ThrowIfNull(line);

        var floor = For(line.MinimumUnitPrice, line.Quantity, mode);

        // An approval is carried only when there is a floor to lower.
        return floor.HasFloor && line.BelowMinimumApprovedLineFigure is { } approved
            ? new PriceFloor(floor.UnitMinimum, floor.Line, approved)
            : floor;
    }

    /// <summary>What a line charges for its quantity, discounted through the line's own basis: its figure.</summary>
    public static Money OwnFigure(CartLineInput line, RoundingMode mode)
    {
        ArgumentNullException.ThrowIfNull(line);

        // Extend first, then discount, then round as a line total.
        var extended = line.UnitPrice.Multiply(line.Quantity.ToDecimal(), mode);
        var afterDiscount = line.Discount.RemainderOf(extended, mode);

        return afterDiscount.RoundLineTotal(mode)!.Value;
    }

    /// <summary>
    /// What a calculated line comes to: its gross when priced tax-inclusive, else its net with its
    /// discount added back.
    /// </summary>
    public static Money FinalFigure(CartLineInput line, CartLineCalculation calculated)
    {
        ArgumentNullException.ThrowIfNull(line);

        return line.PriceIsTaxInclusive
            ? calculated.Gross
            : calculated.Net + calculated.Discount;
    }

    /// <summary>Whether a figure is below the line's floor.</summary>
    public bool Crosses(Money figure) => Line is { } line && figure < line;

    /// <summary>How far below the line's floor a figure is, or <c>null</c> when it is not below it.</summary>
    public Money? Shortfall(Money figure) =>
        Line is { } line && figure < line ? line - figure : null;

    /// <summary>How far above the line's floor a figure is, or <c>null</c> when it is not above it.</summary>
    public Money? Headroom(Money figure) =>
        Line is { } line && figure > line ? figure - line : null;

    /// <summary>An adjustment held to the standing floor.</summary>
    public (Money Figure, bool Held) Held(Money after, Money before) => HoldAt(after, before, Standing);

    /// <returns>
    /// <paramref name="after"/> when there is no floor or it meets the floor; otherwise the lower of
    /// <paramref name="before"/> and the floor, marked as held.
    /// </returns>
    internal static (Money Figure, bool Held) HoldAt(Money after, Money before, Money? floor)
    {
        // A figure meeting the floor exactly is not held.
        if (floor is { } bound && !(after >= bound))
        {
            // A line already priced below the floor before the adjustment keeps that price, so
            // holding never raises it.
            return (before < bound ? before : bound, true);
        }

        return (after, false);
    }
}
