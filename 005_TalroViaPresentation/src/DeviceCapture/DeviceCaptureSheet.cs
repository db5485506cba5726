using TalroVia.Application.Inventory;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.DeviceCapture;

/// <summary>
/// What the device capture sheet is opened with: the product whose units are captured, the units already
/// on file, what the sheet asks for per row, and the callback that receives the confirmed result.
/// </summary>
[EditionFeature(Feature.DeviceTracking)]
public sealed record DeviceCaptureHost(
    Guid ProductUid,
    string ProductName,
    DeviceType Type,
    string CostSentence,
    string CostFigure,
    DeviceCaptureShape Shape,
    IReadOnlyList<DeviceUnitEntry> Current,
    int? Ordered,
    Func<DeviceCaptureResult, Task> Confirmed,
    bool FromCustomer = false,
    string? Prefill = null,
    IReadOnlyCollection<string>? OtherLines = null,
    bool AsksRowPrices = false,
    DevicePriceCeiling? PriceCeiling = null,
    bool AsksRowCosts = false,
    IReadOnlyList<Money?>? CurrentCosts = null,
    bool DefaultsPtaApproved = false);

/// <summary>
/// Derives the price ceiling the device capture sheet applies to the rows it captures.
/// </summary>
[EditionFeature(Feature.DeviceTracking)]
public static class DeviceCaptureCeilings
{
    /// <summary>
    /// Projects a received product into the inventory sheet's price ceiling — its MRP, whether that price
    /// is tax-inclusive, and the product's recorded tax rates.
    /// <para>
    /// Nothing is derived when the product has no recorded tax rates or carries no positive MRP.
    /// </para>
    /// </summary>
    public static DevicePriceCeiling? Of(ReceiptProductFacts product)
    {
        // A null product is a caller error, unlike a product with no rates, which yields no
        // ceiling.
        ArgumentNullException.ThrowIfNull(product);

        // Only a missing rate set stops derivation here; an empty set still passes through to the
        // ceiling.
        var rates = product.TaxRates;
        if (rates is null) { return null; }

        // The MRP must be positive to bound anything; a zero or missing MRP leaves the rows with
        // no ceiling.
        var mrp = MrpCeiling.Positive(product.Mrp);
        // The tax-inclusive flag travels with the MRP so the sheet can tell whether rate
        // application is still needed.
        return mrp is null ? null : new DevicePriceCeiling(mrp.Value, product.PriceIsTaxInclusive, rates);
    }
}
