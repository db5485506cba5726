using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Application.Security;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Everything the purchase-order page needs.
/// </summary>
/// <param name="Purchasing">The use cases the page runs.</param>
/// <param name="Actors">Who acts.</param>
/// <param name="Permissions">What they may do.</param>
/// <param name="Approvals">Asks for a second pair of eyes.</param>
/// <param name="Suppliers">The suppliers to buy from.</param>
/// <param name="Products">Where an order line finds the product it buys.</param>
/// <param name="FindProducts">Finds the products a receiving scan names.</param>
/// <param name="Pdf">Writes the order and the goods note as a printable PDF.</param>
/// <param name="Files">Where a document PDF is written on disk.</param>
/// <param name="Business">Who a document is FROM — the seller's name &amp; head office (Settings).</param>
/// <param name="Locations">The shops and the warehouses stock lives in, for where goods land.</param>
/// <param name="LocationUid">The location being worked at — where the warehouse shortlist starts.</param>
/// <param name="Today">Today — a line's expiry is judged against it. Read when checking, never captured.</param>
/// <param name="Now">"Ordered at" — when an order is created; the sort's fallback.</param>
/// <param name="ApprovalThreshold">Money above which a pair of eyes is needed.</param>
/// <param name="NewKey">Mints the key that makes a named supplier safe to create twice.</param>
/// <param name="Currency">How an order's money is shown and checked — from the till.</param>
/// <param name="Route">Takes a header destination to another page (PO → Inventory).</param>
/// <param name="CanOpen">Whether a destination's page is one this screen has.</param>
/// <param name="AddWhatIsLow">A supplier's reorder list — added to a draft.</param>
/// <param name="ShowsOwed">Whether what was PAID is part of an order.</param>
/// <param name="Packs">The containers each selected product buys, one read for the lot. **Null test-side** —
/// a test with no left column has no containers.</param>
/// <param name="ScanPack">A receiving scan's GS1 tail, named — the till's recognizer behind a delegate.
/// **Null** in a test that receives nothing.</param>
/// <param name="UnitNames">The catalogue's own unit names, for a container's label. **Null test-side**.</param>
/// <param name="RefreshUnitNames">Re-reads that source once a unit is added. **Null test-side**.</param>
/// <param name="FirstDayOfWeek">The week's first day — where BUY is planned from.</param>
/// <param name="Picking">One sentence said becomes the right supplier's draft. **Null test-side**.</param>
/// <param name="ParentVariants">What the saved-name COMPARISON matches a parent's children against.
/// **Null test-side**.</param>
/// <param name="Library">The chain-wide catalogue's rows.</param>
public sealed record PurchaseOrderPageServices(
    PurchasingOperations Purchasing,
    IActorSource Actors,
    IPermissionSet Permissions,
    IApprovalBroker Approvals,
    ISupplierStore Suppliers,
    IStockedProductQuery Products,
    Func<string, CancellationToken, Task<IReadOnlyList<ProductHit>>> FindProducts,
    IPurchaseDocumentPdf Pdf,
    IPurchaseDocumentFiles Files,
    Func<PurchaseDocumentBusiness> Business,
    Func<IReadOnlyList<PurchaseLocationChoice>> Locations,
    Func<Guid> LocationUid,
    Func<DateOnly> Today,
    Func<DateTimeOffset> Now,
    Func<Money> ApprovalThreshold,
    Func<Guid> NewKey,
    Currency Currency,
    Func<PurchasesIntent, bool> Route,
    Func<NavigationDestination, bool> CanOpen,
    Func<Guid, CancellationToken, Task<IReadOnlyList<LowStockSuggestion>>> AddWhatIsLow,
    bool ShowsOwed,
    Func<IReadOnlyCollection<Guid>, IReadOnlyDictionary<Guid, ReceiptPackSet>>? Packs = null,
    Func<string, CancellationToken, Task<ReceiptPackScan>>? ScanPack = null,
    PackUnitNameSource? UnitNames = null,
    Action? RefreshUnitNames = null,
    Func<DayOfWeek>? FirstDayOfWeek = null,
    IProductPicking? Picking = null,
    IParentVariantSource? ParentVariants = null,
    ILibraryPicking? Library = null);
