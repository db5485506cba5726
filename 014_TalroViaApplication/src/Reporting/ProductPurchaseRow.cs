using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One row of the product-centric purchase report: one product, or a roll-up row covering
/// the products beyond the leaderboard, across the report window. Read-only.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Net"/> is nullable because money is only ever summed within a single currency.
/// </para>
/// <para>
/// The three cost columns (<see cref="FirstUnitCost"/>, <see cref="LastUnitCost"/>,
/// <see cref="AverageUnitCost"/>) are per-unit cost readings taken at purchase time, never a
/// present stock value. Like <see cref="Net"/>, each is nullable.
/// </para>
/// <para>
/// <see cref="Trend"/> holds the per-unit cost readings in bill order, for a sparkline.
/// </para>
/// </remarks>
[EditionFeature(Feature.PurchaseReports)]
public readonly record struct ProductPurchaseRow(
    Guid ProductUid,
    string ProductName,
    int Bills,
    Quantity Quantity,
    Money? Net,
    Money? FirstUnitCost,
    Money? LastUnitCost,
    Money? AverageUnitCost = null,
    IReadOnlyList<decimal>? Trend = null,
    int Suppliers = 0,
    string SupplierName = "",
    bool IsRollUp = false)
{
    /// <summary>
    /// The per-unit cost's change across the window, as a percent — negative when the
    /// product got cheaper to buy. Null when either cost reading is absent, or when
    /// <see cref="FirstUnitCost"/> is zero (no meaningful percent change to report — not a
    /// divide-by-zero).
    /// </summary>
    public decimal? CostChangePercent
    {
        get
        {
            // Net or either cost reading may be absent, and a zero first reading would make the
            // division throw, so all three cases yield null.
            if (FirstUnitCost is not { } first || LastUnitCost is not { } last || first.ScaledUnits == 0)
            {
                return null;
            }

            // Both readings are compared in ScaledUnits, so they must share a scale for the ratio
            // to hold. For example, 250 to 275 gives (275 - 250) * 100 / 250 = 10, and 250 to 200
            // gives -20. The 100m literal makes the division decimal, so fractional percents such
            // as 1/3 * 100 are kept rather than truncated.
            return (last.ScaledUnits - first.ScaledUnits) * 100m / first.ScaledUnits;
        }
    }
}
