namespace TalroVia.Domain.Catalog;

/// <summary>When a cover runs out.</summary>
public static class WarrantyCalculation
{
    /// <summary>
    /// The day a cover ends — counted from the sale day, or from the given start date for a cover that
    /// counts from a date. Null when such a cover has no start date yet.
    /// </summary>
    public static DateOnly? EndOf(WarrantyCover cover, DateOnly saleDay, DateOnly? startDate = null)
    {
        ArgumentNullException.ThrowIfNull(cover);
        // A sale-counted cover ignores any start date passed in.
        var start = cover.StartRule == WarrantyStartRule.FromSale ? saleDay : startDate;
        if (start is not { } from)
        {
            return null;
        }

        // Month and year steps clamp to the end of the month, so 31 Jan plus one month gives the
        // last day of February.
        return AddLength(from, cover.Length, cover.Unit);
    }

    /// <summary>The end of a months-only warranty counted from the sale day, or null without a number.</summary>
    public static DateOnly? EndDateFor(DateOnly saleDay, int? warrantyMonths)
        => warrantyMonths is { } months
            ? EndOf(new WarrantyCover(WarrantyCoverKind.Brand, string.Empty, months, WarrantyUnit.Month, WarrantyStartRule.FromSale), saleDay)
            : null;

    private static DateOnly AddLength(DateOnly start, int length, WarrantyUnit unit) => unit switch
    {
        WarrantyUnit.Day => start.AddDays(length),
        WarrantyUnit.Month => start.AddMonths(length),
        _ => start.AddYears(length),
    };
}
