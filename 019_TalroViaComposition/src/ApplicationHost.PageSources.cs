using FluentIcons.Common;
using TalroVia.Application.Catalog;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Recovery;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Categories;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>Integrity as a status chip — the one read the whole shell agrees on. Clean registers
    /// nothing; the chip appears on the first problem and clears when a later scan is clean. Pressing
    /// it goes to <see cref="NavigationDestination.SetupBackup"/>, which is where resetting the flag
    /// lives — the same door <c>RestoreAdvice</c> checks, so the two cannot disagree.</summary>
    private sealed partial class DataIntegrityChipSource : IStatusChipSource
    {
        /// <summary>Most severe first. A chip reports the worst finding only: one clear number
        /// per chip.</summary>
        private static readonly IntegrityFindingKind[] Severity =
        [
            IntegrityFindingKind.DatastoreCorrupt,
            IntegrityFindingKind.AuditChainBroken,
            IntegrityFindingKind.StockPositionDrifted,
        ];

        public StatusChipReading Read()
        {
            // Nothing found means no chip, whatever the actor's permissions.
            if (Worst() is not { } kind) return StatusChipReading.Hidden;

            // Corruption shows to anyone; the other kinds only to someone who may act on them.
            if (kind != IntegrityFindingKind.DatastoreCorrupt && !MayActOnIntegrity()) return StatusChipReading.Hidden;

            // The localiser is read per call, so a language switch shows on the next Read.
            var language = host.InterfaceLanguages;
            return kind switch
            {
                IntegrityFindingKind.DatastoreCorrupt => new(true, Symbol.Notebook,
                    language.Text(StatusChipStringKeys.DatabaseCorrupt),
                    language.Text(StatusChipStringKeys.DatabaseCorruptTip), StatusChipTone.Problem),
                IntegrityFindingKind.AuditChainBroken => Warning(language,
                    DataIntegrityStringKeys.ChipAudit, DataIntegrityStringKeys.ChipAuditTip),
                IntegrityFindingKind.StockPositionDrifted => Warning(language,
                    DataIntegrityStringKeys.ChipStock, DataIntegrityStringKeys.ChipStockTip),
                _ => Warning(language, DataIntegrityStringKeys.ChipUnchecked, DataIntegrityStringKeys.ChipUncheckedTip),
            };
        }

        /// <summary>Pressing the chip is how the operator finds a problem that has no other door.
        /// Corruption opens the backup destination; the other kinds have nothing to route to, so they stage
        /// a notice instead of pretending to be a button.</summary>
        public Task ActivateAsync(CancellationToken cancellationToken)
        {
            var reading = Read();
            // Worst() is read again here, apart from the Read() above; only corruption tries
            // navigation, and a refused navigation falls through to the notice.
            if (Worst() is IntegrityFindingKind.DatastoreCorrupt
                && shell.NavigateTo(NavigationDestination.SetupBackup)) return Task.CompletedTask;
            // A hidden reading posts nothing, so pressing a chip whose finding cleared or whose
            // actor lost the permission stays silent.
            if (reading.Visible) shell.PostNotice(new(reading.Tooltip, StatusAlertSeverity.Warning));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Every non-corrupt kind shares this warning shape; only the two text keys differ.
        /// </summary>
        private static StatusChipReading Warning(ILocaliser language, ResourceKey text, ResourceKey tip) =>
            new(true, Symbol.Warning, language.Text(text), language.Text(tip), StatusChipTone.Warning);

        /// <summary>Acting on a finding needs the audit view or backup management. A reading shown to an
        /// actor who may do neither would point at a door that closes straight back in its face.</summary>
        private bool MayActOnIntegrity() =>
            host.Permissions.UserUid is not null
            && (host.Permissions.Has(global::TalroVia.Application.Security.Permissions.AuditView)
                || host.Permissions.Has(global::TalroVia.Application.Security.Permissions.BackupManage));

        /// <summary>
        /// Returns null for no findings, one of the three routed kinds, or PhaseFailed for rows of
        /// any other kind.
        /// </summary>
        private IntegrityFindingKind? Worst()
        {
            var latest = host.BackgroundIntegrityFindings;
            // Null and empty both mean a clean scan, so the chip hides instead of showing the
            // PhaseFailed fallback.
            if (latest is not { Count: > 0 }) return null;
            // Severity is scanned in order, so when one tick holds several kinds the first listed
            // wins: a tick with both a stock row and a corrupt row reports DatastoreCorrupt.
            foreach (var kind in Severity)
                if (latest.Any(finding => finding.Kind == kind)) return kind;
            // A tick with rows that name a kind other than the three routed above must still
            // register.
            return IntegrityFindingKind.PhaseFailed;
        }
    }

    /// <summary>What the Categories destination needs: the products a category holds
    /// come from a persistence reader over the host's writer, and the tax catalogue is already on the
    /// host.</summary>
    private sealed class CategoriesPageSources(ApplicationHost host) : ICategoriesPageSources
    {
        /// <summary>
        /// Built once per sources object over the host's writer, so every category query shares
        /// that one connection owner.
        /// </summary>
        private readonly SqliteCategoryProductReader _reader = new(host.writer);

        /// <summary>
        /// The host's live property, so a catalogue rebuild is seen without rebuilding these
        /// sources.
        /// </summary>
        public IProductTaxRates TaxRates => host.ProductTaxRates;
        /// <summary>
        /// Goes straight to the reader each call; nothing is cached between calls.
        /// </summary>
        public IReadOnlyList<Guid> ProductsToMoveFrom(Guid categoryUid) => _reader.ProductsToMoveFrom(categoryUid);

        /// <summary>A dialog changed the tax catalogue; the host rebuilds its copy.</summary>
        public void TaxCatalogueChanged() => host.RebuildTaxCatalogue();
    }

    /// <summary>Everything Receiving needs beyond the session, behind the interface it consumes.
    /// The host owns the stores and the audit trail; the surface gets reads and named actions, never a
    /// handle.</summary>
    private sealed class GoodsReceivedSources(ApplicationHost host) : IGoodsReceivedSources
    {
        /// <summary>Resolved once when the sources are built.</summary>
        private readonly PackUnitNameSource unitNames = host.PurchaseUnitNames();

        /// <summary>The names of a pack unit, or null when there are none.</summary>
        public PackUnitNames? UnitNames(string unitCode) => unitNames(unitCode);

        /// <summary>Rebuilt per destination: in ONE receiving session the operator can reach Units, add
        /// "carton" beside the seeded "box", and the choices the open session holds would still call
        /// the pack by the old name.</summary>
        public void RefreshUnitNames() => host.RefreshPurchaseUnitNames();

        /// <summary>Every supplier, not a worked-out few: loose input checks an exact barcode, a
        /// supplier's code, a name, then a contains-search in that order, one hop per miss, so a
        /// supplier the operator works has to be in reach however seldom. 500 is far past
        /// a working directory.</summary>
        private const int SupplierLimit = 500;

        public IReadOnlyList<ReceiptSupplierChoice> Suppliers()
        {
            // Filled and returned as a fresh list, so a caller holding an earlier result is never
            // changed under it.
            var choices = new List<ReceiptSupplierChoice>();
            // Sorted here rather than by each surface's own take: the loose-input override keyed
            // "when the match is unique", and a unique match is not decided by sort order.
            choices.AddRange(host.Suppliers.List(SupplierQuery.Active(SupplierLimit)).OrderBy(supplier => supplier.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .Select(supplier => new ReceiptSupplierChoice(supplier.Uid, supplier.DisplayName,
                    supplier.Phones.Count > 0 ? supplier.Phones[0].Typed : string.Empty)));
            // Capped at SupplierLimit active suppliers; past 500 the rest are not offered at all.
            return choices;
        }

        /// <summary>Active, unarchived places of this branch that goods can arrive at (not in transit), the places the
        /// shop sells from first and then by name, as a purchase order offers them.</summary>
        public IReadOnlyList<ReceiptPlaceChoice> Places() =>
            [.. host.Locations.ListOf(host.BranchUid)
                .Where(location => location.IsActive && !location.IsArchived && (global::TalroVia.Domain.Inventory.LocationKind)location.Kind != global::TalroVia.Domain.Inventory.LocationKind.InTransit)
                .OrderBy(location => !location.IsSellableFrom).ThenBy(location => location.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(location => new ReceiptPlaceChoice(location.Uid, location.Name))];

        public ReceiptProductFacts? ProductFacts(Guid productUid)
        {
            // A product with no stock record yields null even when the catalogue holds it; the
            // catalogue row is optional below and falls back to empty name and SKU.
            if (host.StockedProducts.Find(productUid) is not { } stocked) return null;
            // Null here is tolerated: prices stay null, tax-inclusive defaults to false and tax
            // rates are looked up with null keys.
            var product = host.Products.Find(productUid);
            return new(
                productUid,
                product?.Name ?? string.Empty,
                product?.Sku ?? string.Empty,
                stocked.BaseUnit,
                stocked.Type == ProductType.Stocked,
                stocked.ExpiryTracked,
                stocked.BatchTracked,
                stocked.SerialTracked,
                stocked.DefaultPurchaseCost,
                stocked.ProductUnit,
                null,
                host.Units.Find(stocked.BaseUnit.Code)?.Abbreviation is { Length: > 0 } abbreviation ? abbreviation : null,
                stocked.DeviceType,
                stocked.HasVariants,
                product?.RetailPrice,
                product?.Mrp,
                product?.PriceIsTaxInclusive ?? false,
                host.TaxRatesFor(product?.TaxGroupUid, product?.CategoryUid));
        }

        /// <summary>
        /// Passed through unchanged; the host decides what an unknown uid maps to.
        /// </summary>
        public IReadOnlyDictionary<Guid, ReceiptPackSet> Packs(IReadOnlyCollection<Guid> productUids) =>
            host.PurchasePacks(productUids);

        public Task<ReceiptPackScan> ScanPackAsync(string barcode, CancellationToken cancellationToken) =>
            host.ScanPurchasePackAsync(barcode, cancellationToken);

        /// <summary>Sets the product's default cost through the catalogue port that owns the card;
        /// true only when the edit was allowed and saved.</summary>
        public async Task<bool> SetDefaultCostAsync(UserActor actor, Guid productUid, Money cost, CancellationToken cancellationToken)
        {
            // The edit goes out as a copy of the current card with only CostPrice replaced, so the
            // other fields stay as last read.
            if (host.Products.Find(productUid) is not { } product) return false;
            var outcome = await host.Catalog.Edit.InvokeAsync(actor, product with { CostPrice = cost }, cancellationToken);
            // Both gates must pass: the guard let the call through and the catalogue reported
            // Saved; a refused guard or any other edit verdict gives false.
            return outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied;
        }
    }

    /// <summary>The recent deliveries and order standing a Suppliers MODE shows. Two bounded
    /// asks through the guard, so a volume raised for History is never what the menu pays for.</summary>
    private sealed class SuppliersPageSources(ApplicationHost host) : ISuppliersPageSources
    {
        /// <summary>
        /// Bound to the host's writer once, like the category reader.
        /// </summary>
        private readonly SqliteSupplierActivityReads activity = new(host.writer);

        /// <summary>Last activity and value across the directory, read through the host's one seam.</summary>
        public IReadOnlyDictionary<Guid, SupplierActivity> Activity(IReadOnlyList<Guid> supplierUids) =>
            activity.ForSuppliers(supplierUids);

        /// <summary>
        /// One page of a supplier's receipts; older ones are not fetched here.
        /// </summary>
        private const int ReceiptsShown = 100;

        /// <summary>
        /// Task.Run keeps the guarded query off the calling thread; the token is passed both to Run
        /// and to the query.
        /// </summary>
        public async Task<GoodsReceiptListPage?> ReceiptsAsync(UserActor who, Guid supplierUid, CancellationToken cancellationToken)
        {
            // Every document, voided included: a delivery the operator reversed still happened,
            // and struck out is the honest thing to show — the receipt register's own convention.
            var outcome = await Task.Run(() => host.Purchasing.Receipts.InvokeAsync(
                who, new GoodsReceiptQuery { SupplierUid = supplierUid, Limit = ReceiptsShown }, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            // A guard refusal comes back as null, apart from an empty page, so the caller can tell
            // "not allowed" from "none".
            return outcome.Verdict == GuardVerdict.Executed ? outcome.Result : null;
        }

        public async Task<IReadOnlyList<SupplierProduct>?> ProductsAsync(UserActor who, Guid supplierUid, CancellationToken cancellationToken)
        {
            var outcome = await Task.Run(() => host.Purchasing.SupplierProducts.InvokeAsync(
                who, new SupplierReference(supplierUid), cancellationToken), cancellationToken).ConfigureAwait(false);
            // Allowed but no result turns into an empty list; only a refusal gives null.
            return outcome.Verdict == GuardVerdict.Executed ? outcome.Result ?? [] : null;
        }

        /// <summary>Orders waiting + late from the ONE order screen's own count (the two screens
        /// were counted apart) and the newest receipt with its supplier. The screens hold the ground
        /// truth; this does not recount it.</summary>
        public async Task<SupplierShopFacts?> ShopFactsAsync(UserActor who, DateOnly today, CancellationToken cancellationToken)
        {
            // Limit = 1 because only the tile counts are used, not the order rows.
            var orders = await Task.Run(() => host.Purchasing.Orders.InvokeAsync(
                who, new PurchaseOrderQuery { Today = today, Limit = 1 }, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
            // Voided deliveries left out: the screen behind this tile shows active ones, so
            // leading the shop menu with a struck-out sign-in stamp is a disagreement with it.
            var receipts = await Task.Run(() => host.Purchasing.Receipts.InvokeAsync(
                who, new GoodsReceiptQuery { Limit = 5 }, cancellationToken), cancellationToken).ConfigureAwait(false);
            // Null only when both asks were refused; if one passes the facts still show, with the
            // refused side zeroed or blank.
            if (orders.Verdict != GuardVerdict.Executed && receipts.Verdict != GuardVerdict.Executed) return null;
            // The first non-voided row of the five newest; if all five are voided there is no
            // newest and time and name stay empty.
            var newest = receipts.Verdict == GuardVerdict.Executed
                ? receipts.Result?.Items.FirstOrDefault(row => !row.IsVoided) : null;
            // A refused or result-less order ask shows zero waiting and zero late.
            return new(orders.Verdict == GuardVerdict.Executed ? orders.Result?.Tiles.Waiting ?? 0 : 0,
                orders.Verdict == GuardVerdict.Executed ? orders.Result?.Tiles.Late ?? 0 : 0,
                newest?.ReceivedAtUtc, newest?.SupplierName ?? string.Empty);
        }
    }

    /// <summary>The setting scope the scan sound is read under.</summary>
    private sealed class ScanSoundScope(SettingScopeContext scope)
    {
        /// <summary>
        /// Held only to wrap the scope in its own type.
        /// </summary>
        public SettingScopeContext Scope { get; } = scope;
    }

    /// <summary>The Trial balance as a status chip, read from the host's in-memory check:
    /// a warning when the last check could not run or found the books disagreeing, hidden otherwise.
    /// </summary>
    private sealed partial class BooksCheckChipSource(ApplicationHost host, ShellViewModel shell) : IStatusChipSource
    {
        /// <summary>
        /// Fixed key that tells this chip apart from the other status chips.
        /// </summary>
        public string Key => "books";
        public bool CanActivate => true;

        public StatusChipReading Read()
        {
            // Permission is checked first, so even a failed check stays hidden from someone who
            // may not read the books.
            if (!host.MayReadBooksCheck()) return StatusChipReading.Hidden;
            var language = host.InterfaceLanguages;
            // A failed run outranks any earlier report: the last report may be stale, so
            // "unchecked" shows instead of its result.
            if (host.booksCheck.LastFailure is not null)
                return new(true, Symbol.Warning, language.Text(BooksCheckStringKeys.ChipUnchecked),
                    language.Text(BooksCheckStringKeys.ChipUncheckedTip), StatusChipTone.Warning);
            // No report yet, or a clean one, both hide the chip.
            if (host.booksCheck.Latest is not { } report || report.IsClean) return StatusChipReading.Hidden;
            // The summary is formatted with the current formatter and base currency, then passed
            // into the tip under the ordinal key "summary".
            var summary = BooksCheckSentences.Summary(report, language, host.FormatterNow(), host.BaseCurrency);
            return new(true, Symbol.Warning, language.Text(BooksCheckStringKeys.ChipDisagree),
                language.Text(BooksCheckStringKeys.ChipDisagreeTip, new Dictionary<string, string>(StringComparer.Ordinal) { ["summary"] = summary }), StatusChipTone.Warning);
        }
    }
}
