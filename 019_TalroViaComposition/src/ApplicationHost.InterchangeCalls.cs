using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Interchange.Products;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Interchange;
using TalroVia.Presentation.Features.Interchange.BulkCreate;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.ViewModels;
using Permission = TalroVia.Application.Security.Permissions;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// The no-receipt return search: sellable, variant-free products (or every form when the barcode is ambiguous)
    /// whose unit is known, each with its display name, code line and consignment tracking.
    /// </summary>
    private async Task<NoReceiptSearchAnswer> SearchNoReceiptAsync(UserActor actor, string wanted)
    {
        // The search is capped at twenty hits, so a broad term never lists more than twenty
        // candidates.
        var outcome = await ProductSearch.InvokeAsync(actor,
            new ProductSearchRequest(wanted, false, 20, ProductSearchMode.Everything, true, default, ProductSearchScope.All,
                null, false, false, null, null),
            CancellationToken.None).ConfigureAwait(false);
        var hits = new List<NoReceiptHit>();
        bool ambiguous = outcome.Result.GtinFormsAmbiguous;
        // A result without a hit list is handled as an empty list, giving an answer with no hits.
        foreach (var hit in outcome.Result.Hits ?? Array.Empty<ProductHit>())
        {
            if (hit.HasVariants) continue;
            // Inactive products are dropped unless the barcode resolves to several forms; then
            // every form stays so the operator can pick the one actually sold.
            if (hit.State != ProductState.Active && !ambiguous) continue;
            // A hit that carries a pack is priced and counted in the pack's unit, so that unit
            // takes precedence over the product's own unit code.
            var unit = Units.Find(hit.Pack?.UnitCode ?? hit.UnitCode);
            // A hit whose unit cannot be found is left out, because the line needs a unit
            // abbreviation and a convertible unit.
            if (unit is null) continue;
            // A variant child is shown as its parent name followed by its option words, e.g.
            // "Shirt · Red / L"; without a parent name the hit's own name is used.
            string name = hit.OptionWords.Count > 0 && hit.ParentName.Length > 0
                ? string.Concat(hit.ParentName, " · ", string.Join(" / ", hit.OptionWords))
                : hit.Name;
            var product = Products.Find(hit.Uid);
            // A product that cannot be found in the catalogue is treated as not tracking
            // consignments.
            bool tracksConsignments = product is not null && product.TracksConsignments;
            // An empty level uid means the hit was not found through a pack. A pack's line counts in the pack's
            // own unit over the product's unit, as a till sale of the pack does, so one carton holds its pieces.
            hits.Add(new NoReceiptHit(hit.Uid, hit.Pack?.LevelUid ?? Guid.Empty, name,
                string.IsNullOrEmpty(hit.Sku) ? unit.Abbreviation : string.Concat(hit.Sku, " · ", unit.Abbreviation),
                hit.Pack?.LevelUid is { } level && PackLevels.Find(level) is { } pack && Units.Find(hit.UnitCode) is { } own
                    ? pack.AsUnit(own.ToUnit(code => Units.Find(code)))
                    : unit.ToUnit(code => Units.Find(code)), hit.RetailPrice, tracksConsignments));
        }
        return new NoReceiptSearchAnswer(hits, null) { Ambiguous = ambiguous };
    }

    /// <summary>The signed-in operator as an acting user, or none when nobody is signed in.</summary>
    private UserActor? ActorOrNone() =>
        Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null;

    /// <summary>Whether this terminal originates writes on the shared database.</summary>
    private bool TerminalOriginates() => WriteOwnership.Read().ThisTerminalOriginates;

    private Task<GuardedOutcome<ProductImportOutcome>> ImportProductsAsync(UserActor actor, ProductImportRequest request,
        CancellationToken cancellationToken) =>
        ImportProducts.InvokeAsync(actor, request, cancellationToken);

    private Task<GuardedOutcome<ImportFileSummary>> SummariseImportAsync(UserActor actor,
        IReadOnlyList<IReadOnlyList<string>> sheetRows, IReadOnlySet<int> excludedLines, CancellationToken cancellationToken) =>
        ImportProducts.SummariseAsync(actor, sheetRows, excludedLines, cancellationToken);

    /// <summary>The latest hundred import runs the operator may see.</summary>
    private static IReadOnlyList<InterchangeHistoryEntry> RecentImports(InterchangeHistory history, UserActor actor) =>
        history.Recent(actor, 100);

    /// <summary>
    /// Callers receive an empty Guid instead of null when no sellable location exists.
    /// </summary>
    private Guid SellableLocationOrEmpty() => SellableLocationOrNone() ?? Guid.Empty;

    /// <summary>
    /// The business day comes from the effective clock through the business calendar, so it may
    /// differ from the calendar date.
    /// </summary>
    private DateOnly BusinessToday() => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The first product a single pasted code resolves to, or none.</summary>
    private static Guid? ResolveProductCode(SqliteBulkEditSources sources, string code)
    {
        // Only the first resolved product is used; when one code matches several products, the
        // rest are ignored.
        var uids = sources.Resolve(new BulkEditSource(BulkEditSourceKind.Codes, null, null, null, [code], null, true, null, null),
            false).ProductUids;
        // A null or empty uid list means the code matched nothing.
        if (uids is null || uids.Count <= 0) return null;
        return uids[0];
    }

    /// <summary>Maps every pasted code to its product in one resolve.</summary>
    private static IReadOnlyDictionary<string, Guid> ResolveProductCodes(SqliteBulkEditSources sources,
        Func<string, Guid?> resolveCode, IReadOnlyList<string> codes) =>
        BulkEditPaste.MapCodes(codes,
            sources.Resolve(new BulkEditSource(BulkEditSourceKind.Codes, null, null, null, codes, null, true, null, null), false),
            resolveCode);

    /// <summary>
    /// Each call begins a fresh action as the signed-in operator, so every save is checked against
    /// the permissions held at that moment.
    /// </summary>
    private async Task<BulkEditCall> SaveBulkEditCallAsync(SaveBulkEditRequest request, CancellationToken token)
    {
        var outcome = await SaveBulkEdit.InvokeAsync(Permissions.BeginActionAs(), request, token);
        return new BulkEditCall(outcome.Verdict, outcome.Result);
    }

    private async Task<BulkEditCall> UndoBulkEditCallAsync(UndoBulkEditRequest request, CancellationToken token)
    {
        var outcome = await UndoBulkEdit.InvokeAsync(Permissions.BeginActionAs(), request, token);
        return new BulkEditCall(outcome.Verdict, outcome.Result);
    }

    private async Task<BulkEditImportsCall> ImportRecordsCallAsync(ImportRecordsRequest request, CancellationToken token)
    {
        var outcome = await ImportRecords.InvokeAsync(Permissions.BeginActionAs(), request, token);
        return new BulkEditImportsCall(outcome.Verdict, outcome.Result);
    }


    /// <summary>What the bulk-create screen may do right now, read from the business type, the edition and the operator's permissions.</summary>
    private BulkCreateAccess BulkCreateAccessNow()
    {
        var businessType = CurrentBusinessType();
        return new BulkCreateAccess(
            Permissions.Has(Permission.ProductViewCost),
            Permissions.Has(Permission.InventoryAdjust),
            Permissions.Has(Permission.InventoryReplenishmentManage),
            BusinessTypes.StartsNewProductsAsMedicine(businessType),
            CurrentImportEditionView(),
            businessType,
            BusinessTypes.DefaultDeviceTypeOf(businessType),
            EditionFeatures.Has(Feature.Variants) && CurrentImportEditionView().Variants
                && Permissions.Has(Permission.ProductCreate),
            BusinessTypes.AllowsPriceChangeByDefault(businessType),
            Permissions.Has(Permission.PurchaseBillCreate));
    }

    private static BulkCreatePurchaseLists BulkCreatePurchaseListsOf(IQuickPurchaseSources purchaseSources) =>
        new([.. purchaseSources.Suppliers()], [.. purchaseSources.Methods()], [.. purchaseSources.Accounts()]);


    /// <summary>The name of the "piece" unit, its code when it has no name, or empty when the shop has none.</summary>
    private string PieceUnitName()
    {
        // The piece unit is matched on its code without regard to case, so "Piece" and "PIECE"
        // both match.
        var piece = bulkCreateShop.Current().Units
            .FirstOrDefault(unit => string.Equals(unit.Code, "piece", StringComparison.OrdinalIgnoreCase));
        if (piece is null) return string.Empty;
        // A piece unit with an empty name falls back to its code, so the caller never gets an
        // empty name for a unit that exists.
        return piece.Name.Length > 0 ? piece.Name : piece.Code;
    }

    /// <summary>Tax percent per live category, keyed by the folded category name.</summary>
    private IReadOnlyDictionary<string, decimal> CategoryTaxPercents()
    {
        // Keys are folded names compared ordinally, so lookups must fold the category name with
        // ImportText.Fold the same way.
        var percents = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var category in bulkCreateShop.Current().Categories)
        {
            // Archived categories are skipped, so their rates never apply to new products.
            if (category.IsArchived) continue;
            // A category with no rate in its tax group gets no entry, so callers must handle a
            // missing key.
            if (ProductTaxRates.RateOf(ProductTaxRates.CategoryGroup(category.Uid)) is { } rate)
                percents[ImportText.Fold(category.Name)] = rate.Percent;
        }
        return percents;
    }

    private Task<BulkCreatePurchaseOutcome> RetryBulkCreatePurchaseAsync(BulkCreatePurchaseTerms terms,
        IReadOnlyList<BulkCreatePurchaseLine> lines, CancellationToken token) =>
        BulkCreatePurchase.RetryPurchaseAsync(Permissions.BeginActionAs(), terms, lines, token);

    private bool CanCreateSuppliers() => Permissions.Has(Permission.SupplierCreate);

    private bool CanViewFinance() => Permissions.Has(Permission.FinanceView);
}
