/*
 * Derives a line's minimum unit price from its device and the product minimum, then scales it by
 * quantity through PriceFloor.For. It then tests a discounted or plain extension against that
 * floor. Every method starts at Of, so a null line throws.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public static class LineFloor
{
    public static Money? Of(CartLineInput line, Money? productMinimum)
    {
        ArgumentNullException.ThrowIfNull(line);
        return PriceFloor.UnitMinimumOf(line.Device, productMinimum);
    }

    public static Money? ForLine(CartLineInput line, Money? productMinimum, RoundingMode mode = RoundingMode.HalfEven)
    {
        Money? unit = Of(line, productMinimum);
        return PriceFloor.For(unit, line.Quantity, mode).Line;
    }

    public static bool Crosses(
        CartLineInput line,
        Money? productMinimum,
        ManualDiscount discount,
        Money extension,
        RoundingMode mode = RoundingMode.HalfEven)
    {
        Money? unit = Of(line, productMinimum);
        PriceFloor floor = PriceFloor.For(unit, line.Quantity, mode);
        // The discount and the line rounding use the same mode as the floor, so both sides of the
        // comparison round alike.
        Money afterDiscount = discount.RemainderOf(extension, mode).RoundLineTotal(mode).Value;
        return floor.Crosses(afterDiscount);
    }

    public static Money? Headroom(
        CartLineInput line,
        Money? productMinimum,
        Money extension,
        RoundingMode mode = RoundingMode.HalfEven)
    {
        Money? unit = Of(line, productMinimum);
        PriceFloor floor = PriceFloor.For(unit, line.Quantity, mode);
        // The extension is rounded to a line total first, the same way Crosses rounds before it
        // compares.
        return floor.Headroom(extension.RoundLineTotal(mode).Value);
    }
}
