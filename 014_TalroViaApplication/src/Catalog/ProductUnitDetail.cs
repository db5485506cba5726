using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One unit's detail for the product's Devices tab: its identifiers, grading and what
/// it's costing/worth.
/// <para>
/// <paramref name="Note"/> is a free-text field.
/// </para></summary>
public sealed record ProductUnitDetail(
    Guid UnitUid,
    Guid ProductUid,
    IReadOnlyList<ProductUnitCode> Codes,
    SerialState State,
    DeviceCondition? Condition,
    bool? PtaApproved,
    IReadOnlyList<ProductUnitCover> Covers,
    Money? SellingPrice,
    DateTimeOffset CameInAt,
    int? BatteryHealthPercent,
    string? Note,
    Money? Cost);

/// <summary>One identifier on a unit, for display. The type is kept as a raw number.</summary>
public sealed record ProductUnitCode(string Value, int Kind);

/// <summary>One of the maker's coverages on a unit, for display.</summary>
public sealed record ProductUnitCover(string CoverName, DateOnly EndsOn);
