using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>How the sales report answered. A refusal says nothing about an empty till.</summary>
[EditionFeature(Feature.InventoryStock)]
public enum SalesSummaryVerdict
{
    /// <summary>
    /// Values are explicit and start at 1, so a default of zero is never mistaken for Reported.
    /// </summary>
    Reported = 1,
    StaffPerformanceRefused = 2,

    /// <summary>The store's name for <see cref="Reported"/>.</summary>
    Loaded = Reported,
}

/// <summary>How the whole part answered.</summary>
[EditionFeature(Feature.InventoryStock)]
public enum SalesSuiteVerdict
{
    /// <summary>
    /// Shares its numbers with SalesSummaryVerdict for the first two values; keep them aligned if
    /// either changes.
    /// </summary>
    Reported = 1,
    StaffPerformanceRefused = 2,

    /// <summary>
    /// Profit was not asked for. It is refused before anything is cut, because profit is read
    /// by nobody else and a part that gained it later would silently change what a permission
    /// let somebody see.
    /// </summary>
    ProfitRefused = 3,

    /// <summary>The store's name for <see cref="Reported"/>.</summary>
    Available = Reported,
}
