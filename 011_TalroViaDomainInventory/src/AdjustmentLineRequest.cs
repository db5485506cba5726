using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One line of a stock adjustment. Positive <paramref name="Delta"/> = stock in;
/// negative = stock out.
/// Pooled lines (no <paramref name="SerialUids"/>) affect <paramref name="BatchUid"/>
/// (or the product's default batch when null); serialized lines (one or more
/// <paramref name="SerialUids"/>) move those specific serials.
/// </summary>
public readonly record struct AdjustmentLineRequest(
    Guid ProductUid,
    Quantity Delta,
    Guid? BatchUid = null,
    IReadOnlyList<Guid>? SerialUids = null,
    // Pooled write-off: set the pool to exactly 0 rather than subtracting Delta.
    // Delta still carries the magnitude. False for standard adjustments.
    bool ZeroOut = false,
    // What an increase is valued at (a count's snapshot cost); the product's cost price when null.
    Money? UnitCost = null);
