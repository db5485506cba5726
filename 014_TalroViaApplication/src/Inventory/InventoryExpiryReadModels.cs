// Expiry Tracking Dashboard — the expiry-report read models, in the
// Application layer so the Domain projection (InventoryExpiryEntry) never
// reaches the Presentation project: every projection is built in this layer
// and mapped to a display row in the presentation layer. Each report sits
// behind its EditionFeature.ExpiryTracking gate. The backend already computes
// the ExpiryStatus, so the presentation layer does not recompute it.
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One row of the expiry list — the application read-model projection of a
/// batch in the Existing Inventory selection: the catalogue identity
/// and location mirror the existing-inventory list (<see
/// cref="InventoryOnHandGridRow"/>), the dates and days-remaining the expiry
/// projection adds.
/// </summary>
/// <param name="BatchUid">Stable batch uid.</param>
/// <param name="BatchNo">Supplier-printed batch number.</param>
/// <param name="ProductUid">Owning product uid.</param>
/// <param name="ProductName">Product display name.</param>
/// <param name="Sku">Seller-visible product code.</param>
/// <param name="Tracking">Lot/serial tracking state of the owning product.</param>
/// <param name="LocationUid">Location the remaining count sits at.</param>
/// <param name="LocationName">Location display name.</param>
/// <param name="ExpiresOn">Date the batch expires, when set.</param>
/// <param name="ManufacturedOn">Date the batch was manufactured, when set.</param>
/// <param name="DaysRemaining">
/// Days remaining until expiry (negative once expired), <c>null</c> for a
/// batch without an expiry date.
/// </param>
/// <param name="Quantity">Remaining count of the batch at the location.</param>
/// <param name="Status">Backend-resolved expiry status.</param>
/// <param name="IsExpired">
/// Whether the row is materially expired: a dated <see cref="ExpiryStatus.Expired"/>
/// batch with remaining stock.
/// </param>
/// <param name="IsNearExpiry">
/// Whether the row is materially near expiry: a dated
/// <see cref="ExpiryStatus.NearExpiry"/> batch with remaining stock.
/// </param>
/// <param name="NearExpiryDays">The near-expiry threshold in days, as filtered on — drives the tile label.</param>
/// <param name="SupplierUid">
/// Supplier the batch stock arrived from — the expiry report's optional supplier
/// filter / export column; <c>null</c> when no supplier is known.
/// </param>
/// <param name="Value">Cost-base value of the batch's remaining stock; <c>null</c> unless the gated cost-basis amount is to be shown.</param>
[EditionFeature(Feature.ExpiryTracking)]
public sealed record ExpiryListRow(
    Guid BatchUid,
    string BatchNo,
    Guid ProductUid,
    string ProductName,
    string Sku,
    TrackingKind Tracking,
    Guid LocationUid,
    string LocationName,
    DateOnly? ExpiresOn,
    DateOnly? ManufacturedOn,
    int? DaysRemaining,
    Quantity Quantity,
    ExpiryStatus Status,
    bool IsExpired,
    bool IsNearExpiry,
    int NearExpiryDays,
    Guid? SupplierUid,
    Money? Value);

/// <summary>
/// The list's KPI tiles, computed over the whole filtered set independent
/// of the column sort and the paging — "Expired" counts
/// <see cref="ExpiryListRow.IsExpired"/> rows, "Expiring soon" counts
/// <see cref="ExpiryListRow.IsNearExpiry"/> rows.
/// <paramref name="ExpiredValue"/> / <paramref name="NearExpiryValue"/> are the
/// cost-basis values of those rows' remaining stock summed — present only when
/// the page shows the gated cost-basis amounts.
/// </summary>
[EditionFeature(Feature.ExpiryTracking)]
public sealed record ExpiryTiles(
    int ExpiredCount,
    Money? ExpiredValue,
    int NearExpiryCount,
    Money? NearExpiryValue);

/// <summary>
/// One page of the expiry list plus the whole-filtered-set tiles.
/// <paramref name="TotalRows"/> is the count of the whole filtered set before
/// the page is cut.
/// </summary>
[EditionFeature(Feature.ExpiryTracking)]
public sealed record ExpiryListPage(
    IReadOnlyList<ExpiryListRow> Rows,
    int TotalRows,
    int PageIndex,
    int PageSize,
    ExpiryTiles Tiles,
    bool ShowsCost,
    bool ShowsBatchNumbers);
