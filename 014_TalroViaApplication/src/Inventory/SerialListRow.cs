using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One row of <see cref="IDeviceQueries.GetSerialsAsync"/> — a unit with its extracted spec and the
/// physical location it's at.
/// </summary>
[EditionFeature(Feature.MultipleLocations)]
public sealed record SerialListRow(
    Guid SerialUid,
    string SerialNo,
    IReadOnlyList<DeviceCode> Codes,
    Guid ProductUid,
    string ProductName,
    string Sku,
    SerialState State,
    Guid? LocationUid,
    string? LocationName,
    DateTimeOffset ReceivedAt,
    Guid? SupplierUid,
    Money? ReceivedCost,
    Money? SellingPrice,
    int? BatteryHealthPercent,
    int? BatteryCycleCount,
    string ConditionNote,
    DeviceCondition? Condition = null,
    Money? MinPrice = null,
    Money? Cost = null,
    bool CostCarriedOver = false,
    DeviceFacts? Facts = null,
    string ParentProductName = "",
    string VariantLabel = "",
    string SoldNumber = "",
    DateOnly? SoldOn = null,
    DateOnly? WarrantyEndsOn = null,
    string CreatedBy = "",
    DeviceGaps Gaps = DeviceGaps.None,
    bool ProductIsIncomplete = false,
    ProductGaps ProductGaps = ProductGaps.None)
{
    /// <summary>The unit's facts; never null — a row without any gets <see cref="DeviceFacts.Empty"/>.</summary>
    public DeviceFacts Facts { get; init; } = Facts ?? DeviceFacts.Empty;

    /// <summary>Everything on <see cref="Codes"/> past the barcode — IMEI, serial number, and so on.</summary>
    public IReadOnlyList<DeviceCode> OtherCodes => Codes.Count > 1
        ? [.. Codes.Skip(1)]
        : [];

    /// <summary><see cref="OtherCodes"/> as one string, for a grid that shows them in a single column.</summary>
    public string OtherCodesText => DeviceCodes.Join(OtherCodes);
}
