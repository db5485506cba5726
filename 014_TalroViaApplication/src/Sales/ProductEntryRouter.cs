using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// Routes what the cashier typed at the counter: an exact barcode or SKU adds the line, a barcode
/// carrying a weight/price/code template resolves inside the template, and everything else opens
/// the capped incremental search panel.
/// </summary>
/// <remarks>Resolution is exact-only — the router never guesses between two matches.</remarks>
public sealed partial class ProductEntryRouter : IProductEntry
{
    /// <summary>How close together two identical scans count as the same press of the gun rather than a deliberate second.</summary>
    private const long DuplicateScanWindowMs = 300;

    private BatchAdministration? batches;
    private OverrideExpiryOperation? expiryOverride;
    private OverrideFefoOperation? fefoOverride;
    private BusinessDayCalendar? calendar;
    private PendingBatchOverride? pendingOverride;
    private SerialAdministration? serials;
    private FindDevicesByTailOperation? deviceTail;
    private IVariantStore? variants;
    private CounterStockReader? counterStock;
    private readonly IActorSource actors;
    private readonly BarcodeLookupOperation barcodes;
    private readonly GtinFormLookupOperation? gtinForms;
    private readonly Func<bool>? asksCountOnAdd;
    private readonly ProductSearchOperation search;
    private readonly IProductStore products;
    private readonly IUnitStore units;
    private readonly IPackLevelStore? packLevels;
    private readonly IPromotionLookup promotions;
    private readonly Func<DateOnly>? businessDay;
    private readonly IParentStockHeld parentStock;
    private readonly IProductAvailability? availability;
    private readonly AddCartLineOperation cart;
    private readonly IUnresolvedScanLog unresolved;
    private readonly IMonotonicTime monotonic;
    private readonly ISettingsService settings;
    private readonly TaxGroupResolver taxes;
    private readonly IClock clock;
    private readonly SettingScopeContext scope;
    private readonly Func<Guid> sellFromLocation;
    private readonly Currency currency;
    private readonly Queue<CartLineInput> restoredLotQueue = new();
    private Func<string> shopCountry = static () => string.Empty;
    private string lastCode = string.Empty;
    private MonotonicReading lastCodeAt;
    private bool hasLastCode;
    private ProductEntryOutcome lastOutcome;
    private CartEntryRequest? pendingApproval;
    private string? pendingApprovalCode;
    private HeldResolution? held;
    private IReadOnlyList<ProductHit> foundRows = [];
    private IReadOnlyList<DeviceTailMatch> foundUnits = [];

    /// <summary>The entry stages in the order a submission tries them; device lookup only in an edition that sells devices.</summary>
    public static IReadOnlyList<EntryStage> Stages { get; } = EditionFeatures.Has(Feature.Devices)
        ? [EntryStage.ExactBarcode, EntryStage.EmbeddedTemplate, EntryStage.ExactSku, EntryStage.DeviceByCode, EntryStage.GtinForm, EntryStage.IncrementalSearch]
        : [EntryStage.ExactBarcode, EntryStage.EmbeddedTemplate, EntryStage.ExactSku, EntryStage.GtinForm, EntryStage.IncrementalSearch];

    /// <summary>The embedded-template ranges, read once — cache-only, never a database round trip.</summary>
    private static readonly InternalBarcodeRanges InternalRanges = InternalBarcodeRanges.Parse("02,20-29");

    public ProductEntryRouter(
        IActorSource actors,
        BarcodeLookupOperation barcodes,
        ProductSearchOperation search,
        IProductStore products,
        IUnitStore units,
        AddCartLineOperation cart,
        IUnresolvedScanLog unresolved,
        IMonotonicTime monotonic,
        ISettingsService settings,
        TaxGroupResolver taxes,
        IClock clock,
        Func<Guid> sellFromLocation,
        Currency currency,
        in SettingScopeContext scope,
        IPackLevelStore? packLevels = null,
        IPromotionLookup? promotions = null,
        Func<DateOnly>? businessDay = null,
        IParentStockHeld? parentStock = null,
        GtinFormLookupOperation? gtinForms = null,
        Func<bool>? asksCountOnAdd = null,
        IProductAvailability? availability = null)
    {
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(barcodes);
        ArgumentNullException.ThrowIfNull(search);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(unresolved);
        ArgumentNullException.ThrowIfNull(monotonic);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(taxes);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(sellFromLocation);
        this.actors = actors;
        this.availability = availability;
        this.barcodes = barcodes;
        this.gtinForms = gtinForms;
        this.asksCountOnAdd = asksCountOnAdd;
        this.search = search;
        this.products = products;
        this.units = units;
        this.packLevels = packLevels;
        // A missing promotion reader becomes NoPromotions, which the promotion code tests by
        // reference to skip pricing promotions.
        this.promotions = promotions ?? NoPromotions.Instance;
        this.businessDay = businessDay;
        // A missing parent-stock reader becomes a no-op stand in place of null.
        this.parentStock = parentStock ?? NoParentStockHeld.Instance;
        this.cart = cart;
        this.unresolved = unresolved;
        this.monotonic = monotonic;
        this.settings = settings;
        this.taxes = taxes;
        this.clock = clock;
        this.sellFromLocation = sellFromLocation;
        this.currency = currency;
        this.scope = scope;
    }

    /// <summary>Wires the batch pool — stock queries, the expiry and FEFO overrides, and the business-day calendar.</summary>
    public void UseBatches(
        BatchAdministration batches,
        OverrideExpiryOperation expiryOverride,
        OverrideFefoOperation fefoOverride,
        BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(batches);
        ArgumentNullException.ThrowIfNull(expiryOverride);
        ArgumentNullException.ThrowIfNull(fefoOverride);
        ArgumentNullException.ThrowIfNull(calendar);
        this.batches = batches;
        this.expiryOverride = expiryOverride;
        this.fefoOverride = fefoOverride;
        this.calendar = calendar;
    }

    /// <summary>Which lot pools the shop offers, with expiry, and to whom.</summary>
    private readonly record struct LotOffer(Product? Product, IReadOnlyList<BatchChoice>? Choices);

    /// <summary>The product being added while a prompt waits, with its request, scanned code and quantity.</summary>
    private readonly record struct HeldResolution(
        Product Product,
        CartEntryRequest? Request,
        string? Code,
        decimal Multiplier,
        bool QuantityGiven);

    /// <summary>The rows the last search opened.</summary>
    public IReadOnlyList<ProductHit> SearchResults { get; private set; } = [];

    /// <summary>The device code the last search matched exactly, when there is one.</summary>
    public string SearchExactDeviceCode { get; private set; } = string.Empty;

    /// <summary>What the search reads the typed text as.</summary>
    public ProductSearchMode SearchMode { get; set; } = ProductSearchMode.Everything;

    /// <summary>The product a refusal names.</summary>
    public string CartRefusalProductName { get; private set; } = string.Empty;

    /// <summary>The number of the lot a refused line drew on, empty for a lot with none; null for a line on no lot.</summary>
    public string? CartRefusalBatchNo { get; private set; }

    public IReadOnlyList<FamilySummary>? SearchFamilies { get; private set; }

    public int? SearchTotalMatches { get; private set; }

    public bool SearchTruncated { get; private set; }

    public UnresolvedScanPrompt? Unresolved { get; private set; }

    public LinePricingVerdict? PricingRefusal { get; private set; }

    public PermissionKey? Refusal { get; private set; }

    public DeviceRefusalFacts? DeviceRefusal { get; private set; }

    public CartEntryVerdict? CartRefusal { get; private set; }

    public Quantity? CartRefusalAvailableQuantity { get; private set; }

    public Guid CartRefusalProductUid { get; private set; }

    public bool CartRefusalIsDevice { get; private set; }

    public Guid FamilyRefusalProductUid { get; private set; }

    public Quantity? CartRefusalRequiredQuantity { get; private set; }

    public PackBreakdownResult? CartRefusalAvailableBreakdown { get; private set; }

    /// <summary>The last submission's outcome, for feedback after the panel has already closed.</summary>
    public ProductEntryFeedback LastSubmission => new(
        lastOutcome,
        Refusal,
        PricingRefusal,
        CartRefusal,
        PendingMultiplier,
        SearchTruncated)
    {
        AvailableQuantity = CartRefusalAvailableQuantity,
        RequiredQuantity = CartRefusalRequiredQuantity,
        AvailableBreakdown = CartRefusalAvailableBreakdown,
        RefusedProductName = CartRefusalProductName,
        RefusedBatchNo = CartRefusalBatchNo,
        RefusedParentUid = FamilyRefusalProductUid,
        RefusedProductUid = CartRefusalProductUid,
        RefusedIsDevice = CartRefusalIsDevice,
        NearExpiry = NearExpiry,
        MrpCapped = MrpCapped,
        MinimumHeldProduct = MinimumHeldProduct,
        PendingQuantity = PendingQuantity,
        DeviceRefusal = DeviceRefusal,
        PendingVariant = PendingVariant,
        PendingSerial = PendingSerial,
    };

    /// <summary>Set after an Added line that drew stock from a lot near its expiry, for the cashier's amber notice.</summary>
    public BatchChoice? NearExpiry { get; private set; }

    /// <summary>Set after an Added line whose selling price was capped at this lot's MRP, for the amber notice.</summary>
    public MrpCappedLine? MrpCapped { get; private set; }

    /// <summary>The product whose own minimum lifted its line, for the notice's own wording.</summary>
    public string? MinimumHeldProduct { get; private set; }

    /// <summary>The quantity the pending prompt was opened with to ask about, when there is one.</summary>
    public decimal? PendingMultiplier { get; private set; }

    /// <summary>Resolves one input: the text-free keys before anything else, then an embedded-barcode template, an exact SKU, or the search panel.</summary>
    public ProductEntryOutcome Submit(string text)
    {
        // Every public entry records its outcome in lastOutcome, so LastSubmission can report it
        // after the panel closes.
        return lastOutcome = Route(text);
    }

    /// <summary>
    /// One submission through the entry stages in their order (<see cref="Stages"/>): the exact barcode and
    /// its embedded-price template, an exact SKU, a device's own code, a GTIN's other forms, then the search.
    /// The first stage that answers ends the submission.
    /// </summary>
    private ProductEntryOutcome Route(string text)
    {
        ClearLastSubmission();
        ParsedEntry parsed = EntryText.Parse(text);
        // Nothing typed, or a multiplier with no code after it, adds nothing.
        if (parsed.Code.Length == 0)
        {
            return ProductEntryOutcome.Ignored;
        }

        UserActor actor = actors.BeginActionAs();
        string code = parsed.Code;
        decimal multiplier = parsed.Multiplier;
        bool quantityGiven = parsed.HasMultiplier;

        // One lookup answers both the directly assigned barcode and a printed label's embedded template.
        GuardedOutcome<BarcodeLookupResult> scanned = Settle(barcodes.InvokeAsync(actor, code));
        if (scanned.Verdict != GuardVerdict.Executed)
        {
            Refusal = scanned.Permission;
            return ProductEntryOutcome.Unavailable;
        }

        if (scanned.Result is { Found: true, Product: not null } found)
        {
            return AddFromBarcode(actor, code, found, multiplier, quantityGiven);
        }

        // A typed SKU names one live product outright, with the typed multiplier.
        if (products.FindBySku(code) is { State: ProductState.Active } bySku)
        {
            return Commit(actor, bySku, PriceFor(bySku, multiplier), code, quantityGiven, multiplier);
        }

        // A device's own code sells that very unit, in an edition that sells devices.
        if (Stages.Contains(EntryStage.DeviceByCode))
        {
            ProductEntryOutcome? device = null;
            ResolveDeviceCore(actor, code, ref device);
            if (device is { } resolved)
            {
                return resolved;
            }
        }

        if (TryGtinForms(actor, code, multiplier, quantityGiven) is { } gtin)
        {
            return gtin;
        }

        return Search(actor, code, multiplier, quantityGiven);
    }

    /// <inheritdoc />
    public bool IsExactCode(string text)
    {
        // Route's exact stages alone, adding nothing: an assigned or embedded barcode, or a live product's SKU.
        string code = EntryText.Parse(text).Code;
        return code.Length > 0
            && (Settle(barcodes.InvokeAsync(actors.BeginActionAs(), code)).Result is { Found: true, Product: not null }
                || products.FindBySku(code) is { State: ProductState.Active });
    }

    /// <summary>The keypress preview: opens the merged search and reads its answer, and nothing else looks up an exact code.</summary>
    public ProductEntryOutcome PreviewSearch(string text)
    {
        return ApplyPreview(text, BeginPreview(text)());
    }

    /// <inheritdoc />
    public Func<ProductEntrySearch>? PreparePreview(string text)
    {
        // Returns null for text that cannot be previewed, so the caller skips the search entirely.
        return EntryText.IsPreviewable(text) ? BeginPreview(text) : null;
    }

    /// <inheritdoc />
    public ProductEntryOutcome ApplyPreview(string text, ProductEntrySearch found)
    {
        ArgumentNullException.ThrowIfNull(found);
        // Apply clears everything the previous submission left before reading this answer.
        return lastOutcome = Apply(found);
    }

    /// <summary>Prepares one keypress's search — guard reads only — with the whole database read as a deferred step.</summary>
    private Func<ProductEntrySearch> BeginPreview(string text)
    {
        ParsedEntry parsed = EntryText.Parse(text);
        // Text the search cannot take answers NoText, which Apply reports as Ignored.
        if (!ProductSearchModes.IsPreviewable(parsed.Code))
        {
            return () => ProductEntrySearch.NoText;
        }

        UserActor actor = actors.BeginActionAs();
        // The actor and the request are fixed now, on the calling thread; only the deferred step
        // reads the database.
        ProductSearchRequest request = new(parsed.Code, IncludeArchived: false, Limit: 50, SearchMode, ExpandPacks: true, SearchGroup?.Invoke() ?? default, ProductSearchScope.All, Only: null, Suggest: false, true);

        // Text shaped like a device code's tail also looks up the devices it ends; their products join the
        // search and the hits are marked with the device's code.
        Func<IReadOnlyList<DeviceTailMatch>>? devices = null;
        // Title mode searches names only, so no device-tail lookup is made.
        if (SearchMode != ProductSearchMode.Title)
        {
            FindDevicesForPreviewCore(actor, parsed.Code, ref devices);
        }

        return () =>
        {
            GuardedOutcome<ProductSearchResult> settled = Settle(search.InvokeAsync(actor, request));
            if (settled.Verdict != GuardVerdict.Executed)
            {
                return ProductEntrySearch.Refused(settled.Permission);
            }

            // A failed device lookup gives no devices and never fails the search.
            IReadOnlyList<DeviceTailMatch> units = RunDeviceLookup(devices);
            if (units.Count > 0)
            {
                // A second search adds the found devices' products, so a product the text itself
                // did not match still appears.
                ProductSearchRequest widened = request with
                {
                    AlsoProducts = [.. units.Select(unit => unit.ProductUid).Distinct()],
                };
                settled = Settle(search.InvokeAsync(actor, widened));
                if (settled.Verdict != GuardVerdict.Executed)
                {
                    return ProductEntrySearch.Refused(settled.Permission);
                }
            }

            if (units.Count == 0)
            {
                return ProductEntrySearch.Found(settled.Result);
            }

            // The exact device code is set only when the first match equals the typed text with
            // spaces and dashes removed, ignoring case.
            string clean = parsed.Code.Replace(" ", string.Empty, StringComparison.Ordinal)
                .Replace("-", string.Empty, StringComparison.Ordinal);
            string exact = units[0].Code.Equals(clean, StringComparison.OrdinalIgnoreCase) ? units[0].Code : string.Empty;
            ProductSearchResult marked = settled.Result with
            {
                Hits = [.. settled.Result.Hits.Select(hit => MarkedByDevice(hit, units))],
                Families = settled.Result.Families is { } families
                    ? [.. families.Select(family => family with { Options = [.. family.Options.Select(option => MarkedByDevice(option, units))] })]
                    : null,
            };
            return ProductEntrySearch.Found(marked) with { ExactDeviceCode = exact };
        };
    }

    /// <summary>The one device lookup a keypress waits on; a failure is no device, never a broken find.</summary>
    private static IReadOnlyList<DeviceTailMatch> RunDeviceLookup(Func<IReadOnlyList<DeviceTailMatch>>? devices)
    {
        // Cancellation gives no devices quietly; any other fault is reported, then also gives
        // none.
        try
        {
            return devices?.Invoke() ?? [];
        }
        catch (OperationCanceledException)
        {
            return [];
        }
        catch (Exception fault)
        {
            Faults.Report(fault, "ProductEntryRouter.DeviceLookup");
            return [];
        }
    }

    /// <summary>Marks a product hit with the code of the device a tail match found for it; a pack hit is left as it is.</summary>
    private static ProductHit MarkedByDevice(ProductHit hit, IReadOnlyList<DeviceTailMatch> units)
    {
        // Pack rows keep their own identity and are never marked with a device code.
        if (hit.Pack is not null)
        {
            return hit;
        }

        foreach (DeviceTailMatch unit in units)
        {
            if (unit.ProductUid == hit.Uid)
            {
                return hit with { DeviceCode = unit.Code };
            }
        }

        return hit;
    }

    /// <summary>Reads one answer, already made, into the outcome the register listens for.</summary>
    private ProductEntryOutcome Apply(ProductEntrySearch found)
    {
        ClearLastSubmission();
        // A preview for text that cannot be searched is Ignored, with the previous state already
        // cleared.
        if (!found.HadText)
        {
            return ProductEntryOutcome.Ignored;
        }

        if (found.Refusal is { } denied)
        {
            Refusal = denied;
            return ProductEntryOutcome.Unavailable;
        }

        SearchResults = found.Hits;
        SearchTruncated = found.Truncated;
        SearchFamilies = found.Families;
        SearchTotalMatches = found.TotalMatches;
        SearchExactDeviceCode = found.ExactDeviceCode;
        // No hits reads as Unresolved, not a scan to log: a keypress preview never records an
        // unknown scan.
        return SearchResults.Count > 0 ? ProductEntryOutcome.SearchOpened : ProductEntryOutcome.Unresolved;
    }

    /// <summary>The Enter answer for code-shaped input that has no exact SKU behind it -- a GTIN resolved inside its own form, or the several it could be. Null when the input is not a GTIN form at all.</summary>
    private ProductEntryOutcome? TryGtinForms(UserActor actor, string code, decimal multiplier, bool quantityGiven)
    {
        // Text that is not a GTIN form returns null, so the caller tries the next stage.
        if (gtinForms is null || !GtinForms.IsGtin(code))
        {
            return null;
        }

        GuardedOutcome<GtinFormLookupResult> settled = Settle(gtinForms!.InvokeAsync(actor, code));
        if (settled.Verdict != GuardVerdict.Executed)
        {
            Refusal = settled.Permission;
            return ProductEntryOutcome.Unavailable;
        }

        switch (settled.Result.Outcome)
        {
            case GtinFormOutcome.One:
                // One match adds through the barcode path, with pack and embedded-code handling.
                return AddFromBarcode(actor, code, settled.Result.Barcode!, multiplier, quantityGiven);
            case GtinFormOutcome.Several:
                // Several matches open as a full, untruncated list.
                SearchResults = settled.Result.Products!;
                SearchTruncated = false;
                SearchFamilies = null;
                SearchTotalMatches = settled.Result.Products!.Count;
                return ProductEntryOutcome.SearchOpened;
            default:
                // Code-shaped but nothing in it answered (e.g. EAN-8/UPC-E) -- the caller falls through to GS1, the search, then open-ring.
                return null;
        }
    }

    /// <summary>The cashier's own pick of a search row, adds or refuses exactly as the original entry would.</summary>
    public ProductEntryOutcome AddSearchResult(Guid productUid)
    {
        return lastOutcome = Pick(productUid, null);
    }

    /// <summary>The cashier's own pick of one on-hand condition's option on a multi-option family row.</summary>
    public ProductEntryOutcome AddSearchResult(Guid productUid, Guid? packUid)
    {
        return lastOutcome = Pick(productUid, packUid);
    }

    private ProductEntryOutcome Pick(Guid productUid, Guid? packUid)
    {
        // A family's own appearances are flattened into the one list a row can be picked out of, so every
        // existing caller and every row each still pass through unchanged.
        IReadOnlyList<ProductHit> rows = SearchFamilies is { Count: > 0 } families
            ? [.. SearchResults, .. families.SelectMany(family => family.Options)]
            : SearchResults;
        // The family uids are passed through, so a pick knows which families this search opened.
        IReadOnlySet<Guid>? openedWholesale = SearchFamilies is { Count: > 0 }
            ? new HashSet<Guid>(SearchFamilies.Select(family => family.Uid))
            : null;
        return PickFrom(rows, productUid, packUid, openedWholesale);
    }

    /// <summary>
    /// Adds the row the cashier picked out of a list they were shown. Only an offered row can be picked —
    /// the product's own row, or the exact pack row — or a family the search opened, which then opens its
    /// own chooser. A row a device tail marked sells that very unit.
    /// </summary>
    private ProductEntryOutcome PickFrom(
        IReadOnlyList<ProductHit> rows, Guid productUid, Guid? packUid, IReadOnlySet<Guid>? openedWholesale)
    {
        ProductHit? picked = null;
        foreach (ProductHit row in rows)
        {
            if (row.Uid == productUid && row.Pack?.LevelUid == packUid)
            {
                picked = row;
                break;
            }
        }

        // A pick that names no pack takes the product's first row.
        if (picked is null && packUid is null)
        {
            foreach (ProductHit row in rows)
            {
                if (row.Uid == productUid)
                {
                    picked = row;
                    break;
                }
            }
        }

        if (picked is null && openedWholesale?.Contains(productUid) != true)
        {
            return ProductEntryOutcome.Unresolved;
        }

        // The list closes: the line is added (or refused), not shown again.
        ClearLastSubmission();
        UserActor actor = actors.BeginActionAs();
        if (picked is { DeviceCode.Length: > 0 } marked && serials is not null)
        {
            ProductEntryOutcome? device = null;
            ResolveDeviceByCode(actor, marked.DeviceCode, ref device, armsDuplicateWindow: false);
            if (device is { } resolved)
            {
                return resolved;
            }
        }

        if (products.Find(productUid) is not { } product)
        {
            return ProductEntryOutcome.Unresolved;
        }

        // A pack row is one box of that pack, taken as given; a plain row is one of the product's own unit.
        return picked?.Pack is { } pack
            ? Commit(actor, product, PriceForRow(product, pack, 1m), null, pack.LevelUid is not null, 1m)
            : Commit(actor, product, PriceFor(product, 1m), null, false, 1m);
    }

    private LinePricing PriceForRow(Product product, PackRow pack, decimal count)
    {
        // A unit that cannot be resolved refuses before any pack is looked at.
        Unit? own = ResolveUnit(product);
        if (own is null)
        {
            return UnitUnresolvable(product);
        }

        if (pack.LevelUid is not { } levelUid)
        {
            return EntryPricing.ForProduct(product, own, count);
        }

        // The pack must exist and belong to this product; a pack of another product is refused as
        // unsellable.
        return packLevels?.Find(levelUid) is { } level
            && level.ProductUid == product.Uid
                ? PackPricing(product, level, own, count)
                : new LinePricing(LinePricingVerdict.PackUnsellable, default, default, product.PriceIsTaxInclusive, levelUid);
    }

    private ProductEntryOutcome Search(UserActor actor, string code, decimal multiplier, bool quantityGiven)
    {
        // The same request as a keypress preview, so Enter sees the rows the preview showed.
        GuardedOutcome<ProductSearchResult> settled = Settle(search.InvokeAsync(actor, new(
            code,
            IncludeArchived: false,
            Limit: 50,
            SearchMode,
            ExpandPacks: true,
            SearchGroup?.Invoke() ?? default,
            ProductSearchScope.All,
            Only: null,
            Suggest: false,
            true)));
        if (settled.Verdict != GuardVerdict.Executed)
        {
            Refusal = settled.Permission;
            return ProductEntryOutcome.Unavailable;
        }

        SearchResults = settled.Result.Hits;
        SearchTruncated = settled.Result.Truncated;
        SearchFamilies = settled.Result.Families;
        SearchTotalMatches = settled.Result.TotalMatches;
        if (SearchResults.Count == 0)
        {
            // A wordbox search refusing to match is not an unresolvable scan — the cashier can just retype.
            if (SearchMode != ProductSearchMode.Title)
            {
                return Unresolvable(actor, code);
            }

            return ProductEntryOutcome.Unresolved;
        }

        // The unit a repeated scan was recognised as, else the typed code.
        string scannedCode = settled.Result.RepeatedScanUnit ?? code;

        // A typed SKU equal to exactly one product is an add, not a search — with the original multiplier.
        if (SearchMode == ProductSearchMode.Everything
            && SearchResults.All(hit => hit.Uid == SearchResults[0].Uid)
            && products.Find(SearchResults[0].Uid) is { } single
            && IsExactCode(single, scannedCode))
        {
            // The rows are cleared because the line is added, not shown.
            SearchResults = [];
            return Commit(actor, single, PriceFor(single, multiplier), scannedCode, quantityGiven, multiplier);
        }

        // The rows stay on screen: the cashier may still scroll, and confirms from the highlighted row.
        return ProductEntryOutcome.SearchOpened;
    }

    private ProductEntryOutcome AddFromBarcode(
        UserActor actor, string code, BarcodeLookupResult lookup, decimal multiplier, bool quantityGiven)
    {
        // A barcode that resolved through the code point resolves again here by UID -- one resolver, used twice.
        IProductStore catalogue = products;
        // The product is read again by uid; one that is gone is treated as an unknown scan.
        if (lookup.Product is not { } hit || catalogue.Find(hit.Uid) is not { } barcoded)
        {
            return Unresolvable(actor, code);
        }

        // Pack pricing and the quantity multiplier apply to the own-unit price.
        Unit? own = ResolveUnit(barcoded);
        if (own is null)
        {
            // Passed on to Commit so family, availability and variant checks still run before the
            // unit refusal.
            return Commit(actor, barcoded, UnitUnresolvable(barcoded), code, quantityGiven, multiplier);
        }

        if (lookup.Pack is { } pack)
        {
            // A pack code is taken as found — one box of this many root units.
            return Commit(actor, barcoded, PackPricing(barcoded, pack, own, multiplier), code, true, multiplier);
        }

        // A decoded embedded code prices on its own terms; one that declined to decode is the product's
        // filed unit, and entered quantity arrives as a scale reading or is never asked at all.
        bool weighed = lookup.Embedded is { IsDecoded: true };
        // A barcode's own quantity multiplies the typed one. Example: 3 × a 6-pack barcode code
        // prices 18 units.
        LinePricing pricing = !weighed
            ? EntryPricing.ForProduct(barcoded, own, multiplier * lookup.QuantityMultiplier)
            : EntryPricing.ForEmbedded(barcoded, own, lookup.Embedded!.Value, multiplier, currency);
        // A decoded weight counts as a given quantity, so no weight prompt opens.
        return Commit(actor, barcoded, pricing, code, quantityGiven || weighed, multiplier);
    }

    /// <summary>The default sell price: the default-sell pack level when the product has packing, else price times count.</summary>
    private LinePricing PriceFor(Product product, decimal quantity)
    {
        Unit? own = ResolveUnit(product);
        if (own is null)
        {
            return UnitUnresolvable(product);
        }

        PackLevel? level = DefaultSellLevel(product);
        // A valid default-sell pack level prices the line; otherwise the product's own unit does.
        return level is null
            ? EntryPricing.ForProduct(product, own, quantity)
            : PackPricing(product, level, own, quantity);
    }

    private PackLevel? DefaultSellLevel(Product product)
    {
        // The packing catalogue is optional (unwired in some tests); absent means the product sells by its own unit.
        if (packLevels is null)
        {
            return null;
        }

        foreach (PackLevel level in packLevels.ForProduct(product.Uid))
        {
            // The first level that is default, live, sold and carries a non-zero price wins.
            if (level.IsDefaultSell && !level.IsArchived && level.IsSold && level.SellPrice is { } sellPrice && !sellPrice.IsZero)
            {
                return level;
            }
        }

        return null;
    }

    /// <summary>A product packed above its own unit — refused with a clear verdict unless the level's factor is a root run count.</summary>
    private static LinePricing PackPricing(Product product, PackLevel level, Unit ownUnit, decimal count)
    {
        // A level whose factor does not reduce to a whole count of the root unit is refused as
        // unsellable rather than priced by a fraction.
        return PackLevel.TryGetRootFactor(level.Factor, ownUnit, out long _)
            ? EntryPricing.ForLevel(product, level, level.AsUnit(ownUnit), count)
            : new LinePricing(LinePricingVerdict.PackUnsellable, default, default, product.PriceIsTaxInclusive, level.Uid);
    }

    private static LinePricing UnitUnresolvable(Product product) =>
        new(LinePricingVerdict.UnitUnresolvable, default, default, product.PriceIsTaxInclusive, default);

    private ProductEntryOutcome Commit(UserActor actor, Product product, LinePricing pricing, string? scannedCode, bool askedFor, decimal multiplier, Serial? unit = null)
    {
        // A family holding stock of its own refuses a sale through its members.
        if (parentStock.BlocksSale(product.Uid))
        {
            return RefuseFamilyHoldingStock(product);
        }

        // A product the register already knows as unavailable here is refused before it is priced.
        if (availability is not null && !availability.IsAvailable(product.Uid))
        {
            return RefuseUnavailableProduct(product);
        }

        // A variant group opens its own chooser here, before everything below — a read on the group itself
        // would otherwise price a line that never existed.
        if (products.HasVariants(product.Uid))
        {
            return OfferVariantChooser(product, scannedCode, multiplier, askedFor);
        }

        if (pricing.Verdict != LinePricingVerdict.Priced)
        {
            PricingRefusal = pricing.Verdict;
            NameRefusedProduct(product);
            return ProductEntryOutcome.Unresolved;
        }

        // A zero price is refused only for plain products; devices take their own price from the
        // unit later.
        if (unit is null && !product.SerialTracked && pricing.UnitPrice.IsZero)
        {
            return RefuseZeroPrice(product, pricing);
        }

        // Merging applies when the shop always merges repeat scans, or when the same code arrives
        // within the duplicate window. A line with no code follows the setting only.
        bool mergeable = scannedCode is not null
            ? MergePolicy(scannedCode)
            : settings.Effective(SettingsCatalog.RepeatScanIncrements, scope).Value;

        // Tax is resolved at the effective clock time, in Unix seconds.
        TaxResolution tax = taxes.Resolve(product.TaxGroupUid, product.CategoryUid, clock.Effective.ToUnixTimeSeconds());
        if (!tax.IsResolved)
        {
            PricingRefusal = LinePricingVerdict.TaxGroupUnresolvable;
            NameRefusedProduct(product);
            return ProductEntryOutcome.Unresolved;
        }

        (LinePromotion? promotion, Money? promotionFloor) = ResolvePromotion(product, pricing);
        CartEntryRequest request = BuildRequest(product, pricing, mergeable, tax, promotion, promotionFloor)
            with { Mrp = MrpPerLineUnit(product, pricing.Quantity.Unit, product.Mrp) };
        // The product's own floor wins; the promotion floor is kept only when the product has
        // none.
        request = request with { MinimumUnitPrice = MinimumPerLineUnit(product, pricing) ?? request.MinimumUnitPrice };

        // A variant line's own picture wins; it falls back to the parent's, for a variant the best-effort
        // stamp left empty.
        if (request.ImageHash.Length == 0 || request.TileColour.Length == 0)
        {
            (string hash, string colour) = LookOf(product);

            request = request with { ImageHash = hash, TileColour = colour };
        }

        // The quantity prompt comes before the lot and serial prompts, which then draw with the
        // cashier's quantity.
        if (NeedsQuantity(product, pricing, askedFor))
        {
            held = new HeldResolution(product, request, scannedCode, multiplier, askedFor);
            PendingQuantity = new PendingQuantityPrompt(product.Name, pricing.Quantity.Unit, pricing.UnitPrice, Abbreviation(product.UnitCode));
            return ProductEntryOutcome.AwaitingInput;
        }

        // A uses-variant-quantities product asking "how many?" on every plain 1-count add.
        if (AsksCountOnAdd(product, pricing, askedFor, multiplier, unit))
        {
            held = new HeldResolution(product, request, scannedCode, multiplier, askedFor);
            PendingQuantity = new PendingQuantityPrompt(product.Name, pricing.Quantity.Unit, pricing.UnitPrice, Abbreviation(product.UnitCode))
            {
                IsCount = true,
            };
            return ProductEntryOutcome.AwaitingInput;
        }

        // Consignment lots are checked before serial tracking, so a product with both goes to the
        // lot pick.
        if (product.TracksConsignments)
        {
            held = new HeldResolution(product, request, scannedCode, multiplier, askedFor);
            return OfferBatchList(actor, product);
        }

        if (product.SerialTracked)
        {
            held = new HeldResolution(product, request, scannedCode, multiplier, askedFor);
            if (unit is not null)
            {
                ProductEntryOutcome? committed = null;
                // A unit already known is added at once; if nothing comes back, the capture list
                // opens instead.
                CompleteDeviceCore(actor, request, unit, scannedCode, ref committed);
                if (committed is { } completed)
                {
                    return completed;
                }
            }

            return OfferSerialCapture(product);
        }

        return Complete(actor, request, scannedCode);
    }

    /// <summary>The per-own-unit selling ceiling re-priced for the line's own unit, so the capped-and-notified flow also covers barcodable, weighed and gun-repriced means.</summary>
    /// <returns>Null when the ceiling is not above zero, the line unit does not reduce to the product's unit, or the amount overflows.</returns>
    private Money? MrpPerLineUnit(Product product, Unit lineUnit, Money? mrpPerOwnUnit)
    {
        // MrpCeiling.Positive is the one reading of "does not cap".
        if (MrpCeiling.Positive(mrpPerOwnUnit) is not { } mrp)
        {
            return null;
        }

        Unit? ownUnit = ResolveUnit(product);
        // The line unit must be a whole multiple of the product's unit. Example: an own factor of
        // 1 and a box factor of 12 give MRP × 12.
        if (ownUnit is null || ownUnit.FactorToBase < 1 || lineUnit.FactorToBase % ownUnit.FactorToBase != 0)
        {
            return null;
        }

        try
        {
            // Rounding half up; an overflow gives no ceiling, never an exception.
            return mrp.Multiply(lineUnit.FactorToBase / ownUnit.FactorToBase, RoundingMode.HalfUp);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>The per-own-unit price floor re-priced for the line's own unit, the floor counterpart of
    /// <see cref="MrpPerLineUnit"/>.</summary>
    /// <returns>Null when no positive floor is set, the line unit not reducing to the product's own unit, or the per-unit amount widening.</returns>
    private Money? MinimumPerLineUnit(Product product, LinePricing pricing)
    {
        // A zero or negative floor counts as no floor.
        if (product.MinSellingPrice is not { } minimum || minimum.ScaledUnits <= 0)
        {
            return null;
        }

        long multiplier = 1;
        // The floor is scaled only on a pack line; a plain line already uses the product's unit.
        if (pricing.PackUid is not null)
        {
            Unit? ownUnit = ResolveUnit(product);
            Unit lineUnit = pricing.Quantity.Unit;
            if (ownUnit is null || ownUnit.FactorToBase < 1 || lineUnit.FactorToBase % ownUnit.FactorToBase != 0)
            {
                return null;
            }

            multiplier = lineUnit.FactorToBase / ownUnit.FactorToBase;
        }

        try
        {
            // The shared per-unit arithmetic, so the entry stamp and the hold path's always read one floor.
            return Catalog.PackPricing.MinimumFor(minimum, multiplier);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>Refuses a sale of a product whose family holds stock of its own, naming the family's container.</summary>
    private ProductEntryOutcome RefuseFamilyHoldingStock(Product product)
    {
        // The container: a variant's own means resolve to the parent.
        Guid containerUid = product.ParentUid ?? product.Uid;
        held = null;
        PricingRefusal = LinePricingVerdict.FamilyHoldsStock;
        CartRefusalProductName = product.ParentUid is not null
            ? products.Find(containerUid)?.Name ?? product.Name
            : product.Name;
        FamilyRefusalProductUid = containerUid;
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>Refuses a product the register's availability read shows as not available here.</summary>
    private ProductEntryOutcome RefuseUnavailableProduct(Product product)
    {
        held = null;
        PricingRefusal = LinePricingVerdict.ProductNotAvailable;
        CartRefusalProductName = product.Name;
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>Refuses a live price that resolved to zero with the product's own name.</summary>
    private ProductEntryOutcome RefuseZeroPrice(Product product, LinePricing pricing)
    {
        held = null;
        PricingRefusal = LinePricingVerdict.PriceIsZero;
        // On a pack line the name carries the pack unit code, so the cashier sees which pack has
        // the zero price.
        CartRefusalProductName = pricing.PackUid is not null
            ? $"{product.Name} ({pricing.Quantity.Unit.Code})"
            : product.Name;
        CartRefusalProductUid = product.Uid;
        CartRefusalIsDevice = product.SerialTracked;
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>Names the refused product on the answer.</summary>
    private void NameRefusedProduct(Product product)
    {
        CartRefusalProductName = product.Name;
        CartRefusalProductUid = product.Uid;
        CartRefusalIsDevice = product.SerialTracked;
    }

    /// <summary>Reads the sale-time promotion and the price floor for a line, or neither when no promotion reader is wired (tests) — the price entered is the sold price in that case.</summary>
    private (LinePromotion? Promotion, Money? Floor) ResolvePromotion(Product product, LinePricing pricing)
    {
        // Without a promotion reader or a business day, the line has neither a promotion nor a
        // floor.
        if (ReferenceEquals(promotions, NoPromotions.Instance) || businessDay is null)
        {
            return (null, null);
        }

        // The floor is the product's own per-own-unit figure re-priced for the entry's own unit, like the
        // MRP path.
        if (promotions.Resolve(product.Uid, businessDay()) is not { } promoted)
        {
            return (null, null);
        }

        long multiplier = 1;
        if (pricing.PackUid is not null)
        {
            Unit? ownUnit = ResolveUnit(product);
            Unit lineUnit = pricing.Quantity.Unit;
            if (ownUnit is null || ownUnit.FactorToBase < 1 || lineUnit.FactorToBase % ownUnit.FactorToBase != 0)
            {
                return (null, null);
            }

            multiplier = lineUnit.FactorToBase / ownUnit.FactorToBase;
        }

        try
        {
            Money? floor = Catalog.PackPricing.MinimumFor(product.MinSellingPrice, multiplier);

            // An amount promotion re-multiplies on a pack, so the amount scales by the same factor.
            LinePromotion carried = multiplier != 1 && promoted.Kind != PromotionKind.Percentage
                ? LinePromotion.OfAmount(promoted.Uid, promoted.Name, promoted.AmountPerUnit.Multiply(multiplier, RoundingMode.HalfUp), promoted.EndsOn)
                : promoted;
            return (carried, floor);
        }
        catch (OverflowException)
        {
            return (null, null);
        }
    }

    private ProductEntryOutcome Complete(UserActor actor, CartEntryRequest request, string? scannedCode)
    {
        GuardedOutcome<CartEntryResult> added = Settle(cart.InvokeAsync(actor, request));
        if (added.Verdict != GuardVerdict.Executed)
        {
            Refusal = added.Permission;
            return ProductEntryOutcome.Unavailable;
        }

        // An add clears or sets the cap and floor notices, and remembers the code for the
        // duplicate window.
        if (added.Result.Added)
        {
            MrpCapped = added.Result.Capped is { } capped
                ? new MrpCappedLine(request.Description, capped.Mrp, capped.Price)
                : null;
            MinimumHeldProduct = added.Result.PriceHeld is null ? null : request.Description;
            if (scannedCode is not null)
            {
                Remember(scannedCode);
            }

            return ProductEntryOutcome.Added;
        }

        // These verdicts are checked in order, before the generic refusal block below overwrites
        // the refusal fields.
        if (added.Result.Verdict == CartEntryVerdict.RefusedSerialInCart)
        {
            // Named apart from the ordinary stock refusal — the same unit is already on the cart.
            CartRefusal = CartEntryVerdict.RefusedSerialInCart;
            PricingRefusal = LinePricingVerdict.DeviceInCart;
            return ProductEntryOutcome.Unresolved;
        }

        // The family may have opened between scan and place; route to the structured refusal instead of a bare stock refusal.
        if (added.Result.Verdict == CartEntryVerdict.RefusedFamilyHoldsStock
            && request.ProductUid is { } refusedUid)
        {
            CartRefusal = CartEntryVerdict.RefusedFamilyHoldsStock;
            return products.Find(refusedUid) is { } refused
                ? RefuseFamilyHoldingStock(refused)
                : ProductEntryOutcome.Unresolved;
        }

        // Deactivated or removed after last reading its live record — not a stock answer at all.
        if (added.Result.Verdict == CartEntryVerdict.RefusedProductUnavailable)
        {
            CartRefusal = CartEntryVerdict.RefusedProductUnavailable;
            PricingRefusal = LinePricingVerdict.ProductNotAvailable;
            CartRefusalProductName = request.Description;
            return ProductEntryOutcome.Unresolved;
        }

        // Last read a positive price but saved zero since — never the stock figure.
        if (added.Result.Verdict == CartEntryVerdict.RefusedPriceIsZero)
        {
            CartRefusal = CartEntryVerdict.RefusedPriceIsZero;
            PricingRefusal = LinePricingVerdict.PriceIsZero;
            CartRefusalProductName = request.Description;
            CartRefusalProductUid = request.ProductUid ?? Guid.Empty;
            return ProductEntryOutcome.Unresolved;
        }

        // Stock figures are copied for every verdict except the guard's plain Unavailable.
        if (added.Result.Verdict != CartEntryVerdict.Unavailable)
        {
            CartRefusal = added.Result.Verdict;
            CartRefusalAvailableQuantity = added.Result.AvailableQuantity;
            CartRefusalRequiredQuantity = added.Result.RequiredQuantity;
            CartRefusalAvailableBreakdown = added.Result.AvailableBreakdown;
            CartRefusalProductName = request.Description;
            CartRefusalBatchNo = request.BatchUid is null ? null : request.BatchNo;
        }

        // Short stock opens an approval prompt with the line held, rather than discarding it — an authorised stock manager's confirm re-adds it.
        if (added.Result.Verdict == CartEntryVerdict.RefusedNeedsApproval)
        {
            // Only this verdict holds the request for AddWithApproval; any other refusal drops it.
            pendingApproval = request;
            pendingApprovalCode = scannedCode;
        }

        return ProductEntryOutcome.Unavailable;
    }

    /// <summary>The line the short-stock prompt is holding, for its own view to name.</summary>
    public PendingApprovalLine? PendingApproval => pendingApproval is { } held
        ? new PendingApprovalLine(held.Description, held.Quantity)
        : null;

    /// <summary>The authorised stock manager's confirm on a held short-stock prompt — re-adds the held line with that authoriser's UID stamped onto the sale.</summary>
    public ProductEntryOutcome AddWithApproval(Guid approver)
    {
        if (pendingApproval is not { } held)
        {
            return lastOutcome = ProductEntryOutcome.Ignored;
        }

        string? scannedCode = pendingApprovalCode;
        // The hold is taken before the retry, so a second confirmation cannot add the line twice.
        pendingApproval = null;
        pendingApprovalCode = null;
        CartRefusal = null;
        CartRefusalAvailableQuantity = null;
        CartRefusalRequiredQuantity = null;
        CartRefusalAvailableBreakdown = null;
        CartRefusalProductName = string.Empty;

        UserActor actor = actors.BeginActionAs();
        GuardedOutcome<CartEntryResult> added = Settle(cart.InvokeAsync(
            actor,
            held with { NegativeStockApprovedBy = approver }));
        if (added.Verdict != GuardVerdict.Executed)
        {
            Refusal = added.Permission;
            return lastOutcome = ProductEntryOutcome.Unavailable;
        }

        if (added.Result.Added)
        {
            MrpCapped = added.Result.Capped is { } capped
                ? new MrpCappedLine(held.Description, capped.Mrp, capped.Price)
                : null;
            MinimumHeldProduct = added.Result.PriceHeld is null ? null : held.Description;
            if (scannedCode is not null)
            {
                Remember(scannedCode);
            }

            return lastOutcome = ProductEntryOutcome.Added;
        }

        if (added.Result.Verdict != CartEntryVerdict.Unavailable)
        {
            CartRefusal = added.Result.Verdict;
            CartRefusalAvailableQuantity = added.Result.AvailableQuantity;
            CartRefusalRequiredQuantity = added.Result.RequiredQuantity;
            CartRefusalAvailableBreakdown = added.Result.AvailableBreakdown;
            CartRefusalProductName = held.Description;
        }

        return lastOutcome = ProductEntryOutcome.Unavailable;
    }

    /// <summary>The lots on hand for the cashier to pick; absent when there is no pick to make.</summary>
    public PendingBatchChoice? PendingBatch { get; private set; }

    /// <summary>The manual-quantity capture for a weigh/measure product, armed when entry leaves the quantity to the cashier.</summary>
    public PendingQuantityPrompt? PendingQuantity { get; private set; }

    /// <summary>The variant group's chooser waiting on a pick, when there is one.</summary>
    public PendingVariantChoice? PendingVariant { get; private set; }

    /// <summary>The cashier's pick of a batch candidate; expiry-gated, with the override folded in when needed.</summary>
    public ProductEntryOutcome AddFromBatch(Guid batchUid)
    {
        return lastOutcome = PickBatchFromList(batchUid, string.Empty);
    }

    /// <summary>The pick with the cashier's override reason.</summary>
    public ProductEntryOutcome AddFromBatch(Guid batchUid, string overrideReason)
    {
        return lastOutcome = PickBatchFromList(batchUid, overrideReason ?? string.Empty);
    }

    /// <summary>The cashier's own quantity against the held line.</summary>
    public ProductEntryOutcome AddWithQuantity(decimal quantity)
    {
        return lastOutcome = PickQuantity(quantity);
    }

    /// <summary>Drops the line being priced without adding it. Nothing sold, so nothing but the prompt to clear.</summary>
    public void DismissPendingQuantity()
    {
        if (PendingQuantity is not null)
        {
            ClearPending();
        }
    }

    /// <summary>The cashier's own pick of a variant child's row inside the chooser — proceeds against the held parent's own terms.</summary>
    public ProductEntryOutcome AddVariant(Guid productUid)
    {
        return lastOutcome = PickVariantFromChooser(productUid);
    }

    /// <summary>The batch pick waiting on a manager's confirmation.</summary>
    public PendingBatchOverride? PendingOverride
    {
        get
        {
            PendingBatchOverride? waiting = default;
            ReadPendingOverride(ref waiting);
            return waiting;
        }
    }

    /// <summary>The manager's own confirmation: the asker's pick replays with the manager taking the grant.</summary>
    public ProductEntryOutcome AddFromBatchWithApproval(Guid approver, string reason)
    {
        return lastOutcome = PickApprovedBatchFromList(approver, reason ?? string.Empty);
    }

    /// <summary>The serial the cashier must choose, when the stock is there to choose from.</summary>
    public PendingSerialCapture? PendingSerial { get; private set; }

    /// <summary>The cashier's ticked sticker, with the second IMEI when the model is dual-SIM.</summary>
    public ProductEntryOutcome AddSerialCode(string code, string secondImei = "")
    {
        return lastOutcome = PickSerialFromCapture(code, secondImei);
    }

    /// <summary>The cashier's chosen quantity against the held line — only the quantity is taken from the new pricing.</summary>
    private ProductEntryOutcome PickQuantity(decimal quantity)
    {
        if (held is not { } resolution || PendingQuantity is not { } prompt)
        {
            return ProductEntryOutcome.Ignored;
        }

        // The unit is resolved again because the product's unit may have changed while the prompt
        // was open.
        Unit? unit = ResolveUnit(resolution.Product);
        if (unit is null)
        {
            ClearPending();
            PricingRefusal = LinePricingVerdict.UnitUnresolvable;
            return ProductEntryOutcome.Unresolved;
        }

        LinePricing pricing = EntryPricing.ForProduct(resolution.Product, unit, quantity);
        if (pricing.Verdict != LinePricingVerdict.Priced)
        {
            ClearPending();
            PricingRefusal = pricing.Verdict;
            return ProductEntryOutcome.Unresolved;
        }

        // Only the quantity is taken from the new pricing; price, tax and promotion stay as held.
        CartEntryRequest request = resolution.Request!.Value with { Quantity = pricing.Quantity };

        UserActor actor = actors.BeginActionAs();
        // The quantity prompt is closed before the lot or serial prompt opens, so only one prompt
        // is pending at a time.
        PendingQuantity = null;
        if (resolution.Product.TracksConsignments)
        {
            // The held request carries the cashier's own quantity — FEFO only picks which pool it draws from.
            held = resolution with { Request = request };
            return OfferBatchList(actor, resolution.Product);
        }

        if (resolution.Product.SerialTracked)
        {
            held = resolution with { Request = request };
            return OfferSerialCapture(resolution.Product);
        }

        held = null;
        return Complete(actor, request, resolution.Code);
    }

    /// <summary>True when nothing has given the quantity yet and the product's unit asks for it on add.</summary>
    private bool NeedsQuantity(Product product, LinePricing pricing, bool askedFor) =>
        !askedFor
        && pricing.Verdict == LinePricingVerdict.Priced
        && pricing.PackUid is null
        && units.Find(product.UnitCode) is { CapturesQuantityOnAdd: true };

    /// <summary>The uses-variant-quantities flag's own ask — a plain add that no other path already asked about, on a product that is not a device.</summary>
    private bool AsksCountOnAdd(Product product, LinePricing pricing, bool askedFor, decimal multiplier, Serial? unit) =>
        !askedFor
        && unit is null
        && !product.SerialTracked
        && pricing.Verdict == LinePricingVerdict.Priced
        && pricing.PackUid is null
        && pricing.Quantity.IsSpecified
        && pricing.Quantity.ToDecimal() == multiplier
        && asksCountOnAdd?.Invoke() == true;

    /// <summary>Opens the variant group's chooser; refuses the line when no variant store is wired.</summary>
    private ProductEntryOutcome OfferVariantChooser(Product parent, string? scannedCode, decimal multiplier, bool quantityGiven)
    {
        ProductEntryOutcome? outcome = null;
        OfferVariantsCore(parent, scannedCode, multiplier, quantityGiven, ref outcome);
        if (outcome is { } offered)
        {
            return offered;
        }

        // Reached only when no variant store is wired.
        held = null;
        PricingRefusal = LinePricingVerdict.NoSellableVariant;
        return ProductEntryOutcome.Unresolved;
    }

    private ProductEntryOutcome PickVariantFromChooser(Guid productUid)
    {
        ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        PickVariantCore(productUid, ref outcome);
        return outcome;
    }

    private void OfferVariantsCore(
        Product parent,
        string? scannedCode,
        decimal multiplier,
        bool quantityGiven,
        ref ProductEntryOutcome? outcome)
    {
        if (variants is null)
        {
            return;
        }

        outcome = OfferVariants(parent, scannedCode, multiplier, quantityGiven);
    }

    private void PickVariantCore(Guid productUid, ref ProductEntryOutcome outcome)
    {
        outcome = PickVariant(productUid);
    }

    /// <summary>Offers the product's units in stock here; refuses the line when no serial layer is wired.</summary>
    private ProductEntryOutcome OfferSerialCapture(Product product)
    {
        ProductEntryOutcome? outcome = null;
        OfferSerialCore(product, ref outcome);
        if (outcome is { } captured)
        {
            return captured;
        }

        held = null;
        PricingRefusal = LinePricingVerdict.SerialNotRegistered;
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>The cashier's unit pick, through the serial layer.</summary>
    private ProductEntryOutcome PickSerialFromCapture(string code, string secondImei)
    {
        ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        PickSerialCore(code, secondImei, ref outcome);
        return outcome;
    }

    private void OfferSerialCore(Product product, ref ProductEntryOutcome? outcome)
    {
        if (serials is null)
        {
            return;
        }

        IReadOnlyList<SerialOffer> offers = [];
        GuardedOutcome<SerialListResult> settled = Settle(
            serials!.ListForSale.InvokeAsync(actors.BeginActionAs(), new SerialListQuery(product.Uid, sellFromLocation())));
        if (settled.Verdict == GuardVerdict.Executed)
        {
            // The fallback a unit with no price of its own carries — the same price the screen showed.
            LinePricing normal = PriceFor(product, 1m);
            // A product price that does not resolve leaves a unit with no price of its own showing
            // none.
            Money? productPrice = normal.Verdict == LinePricingVerdict.Priced ? normal.UnitPrice : null;
            // Units that need pricing are listed after the priced ones, and show no price.
            offers =
            [
                .. settled.Result.Units
                    .Select(unit => (Unit: unit, Needs: NeedsPrice(unit, product)))
                    .OrderBy(pair => pair.Needs)
                    .Select(pair => new SerialOffer(
                        pair.Unit.SerialNo,
                        pair.Unit.OtherCodesText,
                        pair.Unit.ConditionNote,
                        pair.Needs ? null : pair.Unit.SellingPrice ?? productPrice)
                    {
                        NeedsPrice = pair.Needs,
                        DisplayCode = ShownCode(pair.Unit),
                        Condition = pair.Unit.Condition is { } state ? (int)state : null,
                        BatteryHealthPercent = pair.Unit.BatteryHealthPercent,
                        ReceivedOn = pair.Unit.ReceivedAt is { } at ? DateOnly.FromDateTime(at.UtcDateTime) : null,
                    }),
            ];
        }

        // The capture opens even when the stock list was refused, with an empty list, so the
        // cashier can still type a code.
        PendingSerial = new PendingSerialCapture(product.Name, product.OffersSecondImei, product.RequiresSecondImei)
        {
            InStock = offers,
        };
        outcome = ProductEntryOutcome.AwaitingInput;
    }

    private void PickSerialCore(string code, string secondImei, ref ProductEntryOutcome outcome)
    {
        outcome = PickSerial(code, secondImei);
    }

    private void ResolveDeviceCore(
        UserActor actor,
        string code,
        ref ProductEntryOutcome? outcome)
    {
        if (serials is null)
        {
            return;
        }

        string typed = (code ?? string.Empty).Trim();
        if (!LooksLikeDeviceCode(typed))
        {
            return;
        }

        ResolveDeviceByCode(actor, typed, ref outcome);
    }

    private void CompleteDeviceCore(
        UserActor actor,
        CartEntryRequest request,
        Serial unit,
        string? scannedCode,
        ref ProductEntryOutcome? outcome)
    {
        // A second read of the same box inside the duplicate window is one answer, not a refusal.
        bool repeated = scannedCode is not null && WithinDuplicateWindow(scannedCode);
        Product? product = held?.Product;
        held = null;
        PendingSerial = null;
        ProductEntryOutcome committed = Complete(actor, WithUnit(request, unit, string.Empty, product), scannedCode);
        // A second read of a unit already in the cart within 300 ms is quietly Ignored instead of
        // refused.
        if (committed == ProductEntryOutcome.Unresolved && PricingRefusal == LinePricingVerdict.DeviceInCart && repeated)
        {
            PricingRefusal = null;
            CartRefusal = null;
            committed = ProductEntryOutcome.Ignored;
        }

        outcome = committed;
    }

    /// <summary>Offers the product's lots; refuses the line when no lot layer is wired.</summary>
    private ProductEntryOutcome OfferBatchList(UserActor actor, Product product)
    {
        ProductEntryOutcome? outcome = null;
        OfferBatchesCore(actor, product, ref outcome);
        if (outcome is { } offered)
        {
            return offered;
        }

        held = null;
        PricingRefusal = LinePricingVerdict.NoBatchAvailable;
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>The cashier's lot pick, then the next restored lot.</summary>
    private ProductEntryOutcome PickBatchFromList(Guid batchUid, string overrideReason)
    {
        ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        PickBatchCore(batchUid, overrideReason, ref outcome);
        return outcome;
    }

    private ProductEntryOutcome PickApprovedBatchFromList(Guid approver, string reason)
    {
        ProductEntryOutcome outcome = ProductEntryOutcome.Ignored;
        PickApprovedBatchCore(approver, reason, ref outcome);
        return outcome;
    }

    private void OfferBatchesCore(UserActor actor, Product product, ref ProductEntryOutcome? outcome)
    {
        if (batches is null)
        {
            return;
        }

        outcome = OfferBatches(actor, product);
    }

    private void PickBatchCore(Guid batchUid, string overrideReason, ref ProductEntryOutcome outcome)
    {
        outcome = PickBatch(batchUid, overrideReason, automatic: false);
        // Every lot pick, whether added or refused, moves a restored run on to its next line.
        ContinueRestoredLots(outcome);
    }

    private void PickApprovedBatchCore(Guid approver, string reason, ref ProductEntryOutcome outcome)
    {
        outcome = PickApprovedBatch(approver, reason);
        ContinueRestoredLots(outcome);
    }

    private void ReadPendingOverride(ref PendingBatchOverride? waiting)
    {
        waiting = pendingOverride;
    }

    private void DiscardRestoredLots()
    {
        restoredLotQueue.Clear();
    }

    private void ClearPending()
    {
        held = null;
        PendingBatch = null;
        PendingQuantity = null;
        PendingVariant = null;
        PendingSerial = null;
    }

    /// <summary>Whether this scan merges into a line already on the cart rather than adding a duplicate.</summary>
    private bool MergePolicy(string code) =>
        settings.Effective(SettingsCatalog.RepeatScanIncrements, scope).Value || WithinDuplicateWindow(code);

    /// <summary>Whether this code is the one just scanned and the press arrived within the duplicate window.</summary>
    private bool WithinDuplicateWindow(string code) =>
        hasLastCode
        && string.Equals(code, lastCode, StringComparison.Ordinal)
        && monotonic.Read().Since(lastCodeAt) is { } elapsed
        && elapsed >= TimeSpan.Zero
        && elapsed.TotalMilliseconds <= DuplicateScanWindowMs;

    private void Remember(string code)
    {
        lastCode = code;
        // Monotonic time, so a change of the wall clock cannot stretch or shrink the window.
        lastCodeAt = monotonic.Read();
        hasLastCode = true;
    }

    private ProductEntryOutcome Unresolvable(UserActor actor, string code)
    {
        // The code is classified against the internal ranges, so a shop's own label codes are
        // logged apart from maker codes.
        BarcodeOrigin origin = InternalRanges.Classify(code);

        // The add permission offers the in-place assignment; the edit one its target list.
        Unresolved = new UnresolvedScanPrompt(
            code,
            origin,
            actor.Permissions.Has(Permissions.ProductCreate),
            actor.Permissions.Has(Permissions.ProductEdit));

        unresolved.Record(code, origin);
        return ProductEntryOutcome.Unresolved;
    }

    /// <summary>The unit's display symbol, its printed code when the unit row is missing.</summary>
    private string Abbreviation(string unitCode)
    {
        UnitDefinition? unit = units.Find(unitCode);
        // A missing unit or an empty abbreviation shows the raw unit code.
        return unit is not null and { Abbreviation.Length: > 0 } ? unit.Abbreviation : unitCode;
    }

    /// <summary>Resolves the product's own unit, walking its conversion chain up to a root unit; null when the unit row is missing or the chain is malformed.</summary>
    private Unit? ResolveUnit(Product product)
    {
        UnitDefinition? definition = units.Find(product.UnitCode);
        if (definition is null)
        {
            return null;
        }

        try
        {
            // A malformed conversion chain throws InvalidOperationException, which is read as no
            // unit.
            return definition.ToUnit(code => units.Find(code));
        }
        catch (InvalidOperationException)
        {
            // A save gate normally catches a malformed chain first; if one ever lands, both resolvers refuse.
            return null;
        }
    }

    private static bool IsExactCode(Product product, string typed)
    {
        // Both sides are normalised the same way before they are compared.
        string normalised = SearchNormaliser.Normalise(typed);
        // Empty normalised text never matches, even when a product's code normalises to empty.
        return normalised.Length > 0
            && (string.Equals(SearchNormaliser.Normalise(product.ProductCode), normalised, StringComparison.Ordinal)
                || string.Equals(SearchNormaliser.Normalise(product.Sku), normalised, StringComparison.Ordinal));
    }

    private void ClearLastSubmission()
    {
        SearchResults = [];
        SearchTruncated = false;
        SearchFamilies = null;
        SearchTotalMatches = null;
        SearchExactDeviceCode = string.Empty;
        Unresolved = null;
        PricingRefusal = null;
        DeviceRefusal = null;
        Refusal = null;
        CartRefusal = null;
        CartRefusalAvailableQuantity = null;
        CartRefusalRequiredQuantity = null;
        CartRefusalAvailableBreakdown = null;
        CartRefusalProductName = string.Empty;
        CartRefusalBatchNo = null;
        CartRefusalProductUid = Guid.Empty;
        CartRefusalIsDevice = false;
        FamilyRefusalProductUid = Guid.Empty;
        NearExpiry = null;
        MrpCapped = null;
        MinimumHeldProduct = null;
        // This also drops held lines, any restored-lot run, and a short-stock approval, so a new
        // submission starts with no prompts.
        ClearPending();
        DiscardRestoredLots();
        pendingApproval = null;
        pendingApprovalCode = null;
    }

    /// <summary>Waits for a guarded operation's outcome on this synchronous seam.</summary>
    private static GuardedOutcome<T> Settle<T>(Task<GuardedOutcome<T>> outcome)
    {
        // Blocks on the guarded task; callers run on a synchronous path.
        return outcome.GetAwaiter().GetResult();
    }

    private void FindDevicesCore(UserActor actor, string typed, ref Func<IReadOnlyList<DeviceTailMatch>>? finder)
    {
        // Enter uses the full tail rule, while the keypress preview uses TryReadForPreview.
        if (DeviceTails.TryRead(typed, out string tail))
        {
            finder = DeviceTailFinder(actor, tail);
        }
    }

    private void FindDevicesForPreviewCore(UserActor actor, string typed, ref Func<IReadOnlyList<DeviceTailMatch>>? finder)
    {
        if (DeviceTails.TryReadForPreview(typed, out string tail))
        {
            finder = DeviceTailFinder(actor, tail);
        }
    }

    private void AddFoundDeviceCore(UserActor actor, string code, ref ProductEntryOutcome? outcome)
    {
        if (serials is null)
        {
            return;
        }

        // A found device is never armed for duplicate scans, since it was picked, not scanned.
        ResolveDeviceByCode(actor, code.Trim(), ref outcome, armsDuplicateWindow: false);
    }

    /// <summary>Prepares one search key's find, without filters.</summary>
    public Func<FindProductAnswer>? PrepareFind(string text)
    {
        return PrepareFind(text, null);
    }

    /// <summary>Prepares one search key's find and device reads — guard reads only — as a deferred step.</summary>
    public Func<FindProductAnswer>? PrepareFind(string text, FindFilterQuery? filters)
    {
        string typed = (text ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            // The filter surface can hold a list with no typed text at all.
            return filters is { StartsSearch: true } ? PrepareFromFilters(filters) : null;
        }

        if (!ProductSearchModes.IsPreviewable(typed))
        {
            return null;
        }

        UserActor actor = actors.BeginActionAs();
        // The limit is 500 rows and only saleable products are asked for, unlike the 50-row
        // counter preview.
        ProductSearchRequest request = new(
            typed,
            IncludeArchived: false,
            Limit: 500,
            ProductSearchMode.Everything,
            ExpandPacks: true,
            SearchGroup?.Invoke() ?? default,
            ProductSearchScope.All,
            Only: null,
            Suggest: true,
            false);
        Func<IReadOnlyList<DeviceTailMatch>>? devices = null;
        FindDevicesCore(actor, typed, ref devices);
        return () =>
        {
            GuardedOutcome<ProductSearchResult> settled = Settle(search.InvokeAsync(actor, request));
            if (settled.Verdict != GuardVerdict.Executed)
            {
                return new FindProductAnswer(typed, ProductEntrySearch.Refused(settled.Permission), [], []);
            }

            IReadOnlyList<DeviceTailMatch> units = RunDeviceLookup(devices);
            return new FindProductAnswer(
                typed,
                ProductEntrySearch.Found(settled.Result),
                units,
                units.Count > 0 ? [] : settled.Result.Suggestions);
        };
    }

    /// <summary>The filter-only prepare: no text, the filters as the whole question.</summary>
    private Func<FindProductAnswer> PrepareFromFilters(FindFilterQuery filters)
    {
        UserActor actor = actors.BeginActionAs();
        ProductSearchRequest request = new(
            string.Empty,
            IncludeArchived: false,
            Limit: 500,
            ProductSearchMode.Everything,
            ExpandPacks: true,
            SearchGroup?.Invoke() ?? default,
            ProductSearchScope.All,
            Only: null,
            Suggest: false,
            false,
            Filters: filters);
        return () =>
        {
            GuardedOutcome<ProductSearchResult> settled = Settle(search.InvokeAsync(actor, request));
            return settled.Verdict == GuardVerdict.Executed
                ? new FindProductAnswer(string.Empty, ProductEntrySearch.Found(settled.Result), [], [])
                : new FindProductAnswer(string.Empty, ProductEntrySearch.Refused(settled.Permission), [], []);
        };
    }

    /// <summary>Applies one answer, already made — reads, never adds.</summary>
    public void ApplyFind(FindProductAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(answer);

        // A family's own appearances ride this same list, so any of them can be placed into the cart like
        // any other result.
        foundRows = answer.Search.Families is { Count: > 0 } families
            ? [.. answer.Search.Hits, .. families.SelectMany(family => family.Options)]
            : answer.Search.Hits;
        foundUnits = answer.Units;
    }

    /// <summary>Places the cashier's pick of a find's product row onto the cart.</summary>
    public ProductEntryOutcome AddFound(Guid productUid, Guid? packUid)
    {
        return lastOutcome = PickFrom(foundRows, productUid, packUid, null);
    }

    /// <summary>Resolves a find's device result to its own unit, prices and places it.</summary>
    public ProductEntryOutcome AddFoundDevice(string code)
    {
        ClearLastSubmission();
        // Only a code from the last applied find's device list may be added; any other code is
        // Unresolved.
        if (code is null || !foundUnits.Any(unit => string.Equals(unit.Code, code, StringComparison.Ordinal)))
        {
            return lastOutcome = ProductEntryOutcome.Unresolved;
        }

        ProductEntryOutcome? outcome = null;
        AddFoundDeviceCore(actors.BeginActionAs(), code, ref outcome);
        return lastOutcome = outcome ?? ProductEntryOutcome.Unresolved;
    }

    /// <summary>A variant line's picture and look, borrowed from its parent only when its own reading of either is empty.</summary>
    private (string Hash, string Colour) LookOf(Product product)
    {
        // The parent is read only when the product's own image or colour is empty and the product
        // has a parent.
        if (product.ImageHash.Length > 0 && product.TileColour.Length > 0 ||
            product.ParentUid is not { } parentUid)
        {
            return (product.ImageHash, product.TileColour);
        }

        IReadOnlyList<Product> parents = products.FindMany([parentUid]);
        // A missing parent keeps the product's own look, even if empty.
        return parents.Count == 1
            ? (
                product.ImageHash.Length > 0 ? product.ImageHash : parents[0].ImageHash,
                product.TileColour.Length > 0 ? product.TileColour : parents[0].TileColour)
            : (product.ImageHash, product.TileColour);
    }

    /// <inheritdoc />
    public IReadOnlyList<CartLineInput> WithPictures(IReadOnlyList<CartLineInput> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // A line restored from storage may carry no picture or colour of its own, so they are read back
        // from the catalogue once per product.
        List<Product> lookedUp = [.. products.FindMany([.. lines
            .Where(line => (line.ImageHash.Length == 0 || line.TileColour.Length == 0) && line.ProductUid != Guid.Empty)
            .Select(line => line.ProductUid)
            .Distinct()])];
        if (lookedUp.Count == 0)
        {
            return lines;
        }

        // One read for every variant line's parent, never one a line; a variant line left empty inherits its
        // parent's own stamped look.
        Dictionary<Guid, Product> byUid = lookedUp.ToDictionary(product => product.Uid);
        List<Guid> parentUids = [.. byUid.Values.Where(product => product.ParentUid is not null).Select(product => product.ParentUid!.Value).Distinct()];
        Dictionary<Guid, Product> parents = parentUids.Count == 0
            ? []
            : products.FindMany(parentUids).ToDictionary(product => product.Uid);

        List<CartLineInput> bounded = [];
        bool strippedSome = false;
        foreach (CartLineInput line in lines)
        {
            // Complete lines and informal lines pass through unchanged.
            if (line.ImageHash.Length > 0 && line.TileColour.Length > 0 || line.ProductUid == Guid.Empty)
            {
                bounded.Add(line);
                continue;
            }

            (string Hash, string Colour) look = LookOfLine(line.ProductUid);
            string imageHash = line.ImageHash.Length > 0 ? line.ImageHash : look.Hash;
            string tileColour = line.TileColour.Length > 0 ? line.TileColour : look.Colour;

            if (!string.Equals(imageHash, line.ImageHash, StringComparison.Ordinal) ||
                !string.Equals(tileColour, line.TileColour, StringComparison.Ordinal))
            {
                bounded.Add(line with { ImageHash = imageHash, TileColour = tileColour });
                strippedSome = true;
            }
            else
            {
                bounded.Add(line);
            }
        }

        // The same list instance is returned when nothing changed, which WithPictures(basket)
        // tests by reference.
        return strippedSome ? bounded : lines;

        // The product's own look, with its parent's filling what it lacks.
        (string Hash, string Colour) LookOfLine(Guid uid)
        {
            if (!byUid.TryGetValue(uid, out Product? product))
            {
                return (string.Empty, string.Empty);
            }

            return product.ParentUid is { } parentUid && parents.TryGetValue(parentUid, out Product? parent)
                ? (product.ImageHash.Length > 0 ? product.ImageHash : parent.ImageHash,
                    product.TileColour.Length > 0 ? product.TileColour : parent.TileColour)
                : (product.ImageHash, product.TileColour);
        }
    }

    /// <inheritdoc />
    public CartStateProjection WithPictures(CartStateProjection basket)
    {
        ArgumentNullException.ThrowIfNull(basket);
        IReadOnlyList<CartLineInput> pictured = WithPictures(basket.Lines);
        return ReferenceEquals(pictured, basket.Lines) ? basket : basket with { Lines = pictured };
    }

    /// <inheritdoc />
    public IReadOnlyList<CartLineInput> WithMinimums(IReadOnlyList<CartLineInput> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // A reopened line that carries no floor gets it read back from the catalogue, once per product.
        List<Guid> lookedUp = [.. lines
            .Where(line => line.FromCorrection && line.MinimumUnitPrice is null && line.ProductUid != Guid.Empty)
            .Select(line => line.ProductUid)
            .Distinct()];
        if (lookedUp.Count == 0)
        {
            return lines;
        }

        Dictionary<Guid, Product> byUid = products.FindMany(lookedUp).ToDictionary(product => product.Uid);
        List<CartLineInput> bounded = new(lines.Count);
        bool bumpedSome = false;
        foreach (CartLineInput line in lines)
        {
            if (!line.FromCorrection || line.MinimumUnitPrice is not null || !byUid.TryGetValue(
                    line.ProductUid,
                    out Product? product) || MinimumPerReopenedUnit(product, line.Quantity.Unit) is not { } floor)
            {
                bounded.Add(line);
                continue;
            }

            bounded.Add(line with { MinimumUnitPrice = floor });
            bumpedSome = true;
        }

        return bumpedSome ? bounded : lines;
    }

    /// <summary>The own-unit price floor re-priced for a reopened line's own unit; null when there is no floor or the unit does not reduce to the product's.</summary>
    private Money? MinimumPerReopenedUnit(Product product, Unit lineUnit)
    {
        if (product.MinSellingPrice is not { } minimum || minimum.ScaledUnits <= 0)
        {
            return null;
        }

        long multiplier = 1;
        // A line in the product's own unit uses factor 1 without resolving the unit chain.
        if (!string.Equals(lineUnit.Code, product.UnitCode, StringComparison.Ordinal))
        {
            Unit? ownUnit = ResolveUnit(product);
            if (ownUnit is null || ownUnit.FactorToBase < 1 || lineUnit.FactorToBase % ownUnit.FactorToBase != 0)
            {
                return null;
            }

            multiplier = lineUnit.FactorToBase / ownUnit.FactorToBase;
        }

        try
        {
            return Catalog.PackPricing.MinimumFor(minimum, multiplier);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>Prices one scanned or searched return — stock: the same product's and pack's live sell, through the one pricing the register's own scan path applies (ratio arithmetic, gross/net, promotions); price holders: the same product's live single retail price.</summary>
    public ReturnPricingResolution PriceForReturn(Guid productUid, Guid packLevelUid)
    {
        Quantity priced = default;
        Product? product = products.Find(productUid);
        if (product is null)
        {
            return new ReturnPricingResolution(LinePricingVerdict.NoPriceSet, null, priced, Guid.Empty, 0);
        }

        // A family sells no price of its own and no group rate prices it.
        if (products.HasVariants(product.Uid))
        {
            return new ReturnPricingResolution(LinePricingVerdict.NoSellableVariant, null, priced, Guid.Empty, 0);
        }

        Unit? own = ResolveUnit(product);
        if (own is null)
        {
            return new ReturnPricingResolution(LinePricingVerdict.UnitUnresolvable, null, priced, Guid.Empty, 0);
        }

        // A pack uid that is not on this product is refused as unsellable; an empty uid prices one
        // own unit.
        LinePricing pricing = packLevelUid != Guid.Empty
            ? packLevels?.ForProduct(product.Uid).FirstOrDefault(level => level.Uid == packLevelUid) is { } level
                ? PackPricing(product, level, own, 1m)
                : new LinePricing(LinePricingVerdict.PackUnsellable, default, default, product.PriceIsTaxInclusive, packLevelUid)
            : EntryPricing.ForProduct(product, own, 1m);

        if (pricing.Verdict != LinePricingVerdict.Priced)
        {
            return new ReturnPricingResolution(pricing.Verdict, null, priced, Guid.Empty, 0);
        }

        // An unresolvable tax group refuses, same as a sale line's own resolution.
        TaxResolution tax = taxes.Resolve(product.TaxGroupUid, product.CategoryUid, clock.Effective.ToUnixTimeSeconds());
        if (!tax.IsResolved)
        {
            return new ReturnPricingResolution(LinePricingVerdict.TaxGroupUnresolvable, null, priced, Guid.Empty, 0);
        }

        (LinePromotion? promotion, Money? promotionFloor) = ResolvePromotion(product, pricing);
        int totalRateBasis = 0;
        foreach (TaxRate rate in tax.Rates)
        {
            // Each rate's ScaledRate divided by 100, truncated, is summed. Example: scaled rates
            // of 1800 and 500 give 18 + 5 = 23.
            totalRateBasis += (int)(rate.ScaledRate / 100);
        }

        return new ReturnPricingResolution(
            LinePricingVerdict.Priced,
            BuildRequest(product, pricing, merge: false, tax, promotion, promotionFloor),
            pricing.Quantity,
            tax.Group?.Uid ?? Guid.Empty,
            totalRateBasis);
    }

    /// <summary>The request a priced product resolves to, before its MRP ceiling is read.</summary>
    private static CartEntryRequest BuildRequest(
        Product product,
        LinePricing pricing,
        bool merge,
        TaxResolution tax,
        LinePromotion? promotion,
        Money? promotionFloor) =>
        new(
            product.Uid,
            product.Name,
            product.Sku,
            pricing.Quantity,
            pricing.UnitPrice,
            pricing.PriceIsTaxInclusive,
            merge,
            product.AffectsStock)
        {
            TaxComponentRates = tax.Rates,
            ImageHash = product.ImageHash,
            TileColour = product.TileColour,
            Promotion = promotion,
            MinimumUnitPrice = promotionFloor,
            DiscountProhibited = product.DiscountProhibited,
        };
}
