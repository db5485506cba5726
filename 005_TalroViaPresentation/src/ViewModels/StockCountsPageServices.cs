using System.Threading.Channels;
using Avalonia.Platform.Storage;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Dependencies for <see cref="StockCountsPage"/>: the Stock module's operations plus the catalog lookups the count document displays by name. Gated by the Inventory.Counts edition feature.</summary>
[EditionFeature (Feature.StockCounts)]
public sealed record StockCountsPageServices
{
    public required OpenStockCountOperation Open { get; init; }
    /// <summary>
    /// Kept as a delegate rather than an operation type, so the apply step can be supplied as any
    /// function taking the actor, the command and a cancellation token.
    /// </summary>
    public required Func<UserActor, ApplyStockCount, CancellationToken, Task<CountApplyResult>> Apply { get; init; }
    public required FinishCountingOperation Finish { get; init; }
    public required MarkCountReviewedOperation MarkReviewed { get; init; }
    public required RecountOperation Recount { get; init; }
    public required CancelStockCountOperation Cancel { get; init; }
    public required ExportCountSheetOperation Export { get; init; }
    public required ImportCountSheetOperation Import { get; init; }
    /// <summary>
    /// Routes barcode input while a count is open, separate from the product picker's own scan row.
    /// </summary>
    public required CountEntryRouter Scanner { get; init; }
    /// <summary>
    /// Persisted count documents; the operations above change a count's state, and this store reads
    /// it back for display.
    /// </summary>
    public required IStockCountStore Counts { get; init; }
    public required IStockedProductQuery Stocked { get; init; }
    /// <summary>Read-only stock movement trail.</summary>
    public required IStockLedgerQuery Ledger { get; init; }
    public required ISettingsService Settings { get; init; }
    /// <summary>The scope settings resolve under.</summary>
    public required SettingScopeContext SettingScope { get; init; }
    public required ICategoryStore Categories { get; init; }
    public required IBrandStore Brands { get; init; }
    public required ISupplierStore Suppliers { get; init; }
    public required ILocationStore Locations { get; init; }
    /// <summary>The branch the count lands in.</summary>
    public required Guid BranchUid { get; init; }
    public required Currency Currency { get; init; }
    /// <summary>Who's recording the count.</summary>
    public required Func<UserActor> Actor { get; init; }
    /// <summary>The acting actor's effective permissions in that branch.</summary>
    public required IPermissionSet Permissions { get; init; }
    /// <summary>Stock intent routing: synchronous, comes back with the page's disposition.</summary>
    public required Func<StockIntent, bool> Route { get; init; }
    /// <summary>The detail screen's "view adjustments as a report" action.</summary>
    public required Func<bool> OpenReports { get; init; }
    /// <summary>Barcode-scanner preferences for the product picker's scan row.</summary>
    public ScanInputSettings? ScanInput { get; init; }
    /// <summary>How much stock a product's pack conversion holds.</summary>
    public PackStockReader? PackStock { get; init; }
    /// <summary>The catalog picker the editor's add-a-product section searches.</summary>
    public IProductPicking? Picking { get; init; }
    /// <summary>
    /// Unlike the other catalog lookups, this member has no required modifier, so an initializer
    /// may leave it unset despite its non-nullable type.
    /// </summary>
    public IProductFilterQuery Filter { get; init; }
}
