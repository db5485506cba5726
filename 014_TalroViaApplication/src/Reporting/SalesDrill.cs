using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The one place that says what a drill-down row's identifier <em>is</em> — and how to take it apart again.
/// </summary>
/// <remarks>
/// It is written as <c>report:dimension:value</c>: the report that printed the row, what the row names, and the value.
/// </remarks>
[EditionFeature(Feature.Reporting)]
public static class SalesDrill
{
    /// <summary>
    /// What a drill-down row <em>names</em>.
    /// </summary>
    public enum Dimension { Day = 1, Product = 2, Category = 3, Brand = 4, Cashier = 5 }

    /// <summary>
    /// One character both joins and splits an identifier; changing it breaks every identifier
    /// already written.
    /// </summary>
    private const char Separator = ':';

    /// <summary>Every row of the trend — a column and a period — names the day it is of.</summary>
    public static string OnDay(DateOnly day) =>
        Write("rpt-sal-003", Dimension.Day, day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// A product's identifier is its internal <em>id</em>, not the code a shopper is shown.
    /// </summary>
    public static string OfProduct(Guid product) =>
        Write("rpt-sal-003", Dimension.Product, product.ToString("D", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>A row of product categories names the category's id.</summary>
    public static string OfCategory(Guid category) =>
        Write("rpt-sal-004", Dimension.Category, category.ToString("D", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>A row of brands names the brand's id.</summary>
    public static string OfBrand(Guid brand) =>
        Write("rpt-sal-004", Dimension.Brand, brand.ToString("D", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// A cashier row names the cashier's id and is keyed to the same report as the day and product
    /// rows.
    /// </summary>
    public static string OfCashier(Guid cashier) =>
        Write("rpt-sal-003", Dimension.Cashier, cashier.ToString("D", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Tries to take an identifier apart into the report that printed it, what it names and the value.</summary>
    /// <remarks>A malformed one yields nothing — it is never a guess at which report to open.</remarks>
    public static bool TryRead(
        string? identifier, out string reportId, out Dimension dimension, out string value)
    {
        // The outs are set first so a false return always hands back empty strings and dimension
        // 0, which names no member.
        reportId = string.Empty;
        // 0 is outside the enum, whose members start at 1.
        dimension = 0;
        value = string.Empty;

        // Splitting into at most three parts keeps any further colon inside the value, so a value
        // holding a separator still comes back whole.
        string[] parts = (identifier ?? string.Empty).Split(Separator, 3);
        // An empty report or value is rejected, so "::day" or "rpt-sal-003:day:" never open
        // anything.
        if (parts.Length != 3 || parts[0].Length == 0 || parts[2].Length == 0
            || !Enum.TryParse(parts[1], ignoreCase: true, out dimension) || !Enum.IsDefined(dimension)) {
            return false;
        }

        reportId = parts[0];
        value = parts[2];
        return true;
    }

    /// <summary>
    /// The dimension goes out lower-cased, and TryRead parses ignoring case, so "day" and "Day"
    /// both read back as Dimension.Day.
    /// </summary>
    private static string Write(string reportId, Dimension dimension, string value) =>
        string.Join(Separator, reportId, dimension.ToString().ToLowerInvariant(), value);
}
