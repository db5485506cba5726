using System.Collections.Concurrent;
using System.Collections.Immutable;
using Avalonia.Controls;
using TalroVia.Application.Catalog;
using TalroVia.Application.Features.Promotions;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using LabelProduct = TalroVia.Domain.Catalog.Product;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Each designer write goes through InvokeLabelWrite for the signed-in user's rights.
    /// </summary>
    private DesignsServices NewDesignsServices() => new(
        InterfaceLanguages,
        FormatterNow(),
        ReadDesignsSnapshot,
        ReadLabelDeviceFacts,
        ReadLabelPreviewSamples,
        () => NewDesignedLabelComposer(),
        design => InvokeLabelWrite<LabelDesign, LabelDesignOutcome>(
            (actor, created, token) => ChangeLabelDesign.InvokeAsync(actor, created, token),
            design),
        stock => InvokeLabelWrite<StoredLabelStock, LabelStockOutcome>(
            (actor, created, token) => ChangeLabelStock.InvokeAsync(actor, created, token),
            stock),
        request => InvokeLabelWrite<LabelDesignAssignmentRequest, LabelDesignOutcome>(
            (actor, request, token) => AssignLabelDesign.InvokeAsync(actor, request, token),
            request),
        template => InvokeLabelWrite<LabelTemplate, LabelTemplateOutcome>(
            (actor, each, token) => ChangeLabelTemplate.InvokeAsync(
                actor, new LabelTemplateRequest(each, LabelDotsPerInch()), token),
            template),
        DesignsServices.RealDelay);

    /// <summary>
    /// A label subject builder over this shop's catalogue and profile, read now. Brand and category
    /// names are looked up once per builder; a variant's label carries its family's name.
    /// </summary>
    private LabelSubjectBuilder NewLabelSubjectBuilder()
    {
        var brands = new Dictionary<Guid, string>();
        var categories = new Dictionary<Guid, string>();
        var profile = BusinessProfiles.Read();
        var logo = profile?.Logo;
        return new LabelSubjectBuilder(
            uid => BrandName(brands, uid),
            uid => CategoryName(categories, uid),
            PrimaryBarcode,
            uid => Variants?.CoordinatesOf(uid) ?? [],
            uid => Variants?.FindAttribute(uid),
            uid => Variants?.FindValue(uid),
            PrintedBusinessNameOf(profile),
            profile?.Phone ?? string.Empty,
            dots => LabelLogo(logo, dots),
            LabelLevelsOf,
            parentNameOf: ProductName);
    }

    private DesignsSnapshot ReadDesignsSnapshot()
    {
        // Each store is read once per snapshot, so the designer sees one consistent read rather
        // than live stores.
        var designs = LabelDesigns.All();
        var templates = LabelTemplates.All();
        var stock = LabelCustomStocks.All();
        var assignments = LabelDesignAssignments.All();
        var categoryTemplates = LabelTemplateAssignments.All();
        // Archived categories are not offered. Size attributes below do include archived ones,
        // flagged as retired, so designs that still refer to them can be shown.
        var categories = new List<LabelCategoryChoice>(
            Categories.List().Where(category => !category.IsArchived)
                .Select(category => new LabelCategoryChoice(
                    category.Uid, category.Name, Categories.CountProductsIn(category.Uid))));
        return new DesignsSnapshot(designs, templates, stock, assignments, categoryTemplates, categories)
        {
            SizeAttributes = [.. Variants.Attributes(includeArchived: true).Select(attribute =>
                new LabelSizeAttributeChoice(attribute.Uid, attribute.Name, attribute.Code,
                    attribute.State == ProductState.Archived))],
        };
    }

    /// <summary>The label DPI and the name of the station's active label printer, the default one first.</summary>
    private LabelDeviceFacts ReadLabelDeviceFacts() => new(
        LabelDotsPerInch(),
        Printers.ForDevice(DeviceOrdinal)
            .Where(each => each.IsActive && each.Profile.Width == PaperWidth.LabelRoll)
            .OrderByDescending(each => each.IsDefault)
            .FirstOrDefault()?.Name ?? string.Empty,
        false);

    private LabelPreviewSampleSet ReadLabelPreviewSamples() => LabelPreviewSamples.CreateSet(
        NewLabelSubjectBuilder(),
        InterfaceLanguages,
        FormatterNow(),
        DateOnly.FromDateTime(Clock.Effective.DateTime));

    private IReadOnlyList<LabelPreviewProduct> ReadLabelPreviewProducts()
    {
        var subjectBuilder = NewLabelSubjectBuilder();
        // Only the first 120 products are read. Filtering and the limit of 30 apply within those,
        // so a product beyond them never appears as a preview.
        var (products, _) = Products.List(false, 120);
        // A product whose built subject has no barcode is dropped after building, because a label
        // without a barcode makes no useful preview.
        var eligible = products
            .Where(static product => product is not null &&
                product.State == ProductState.Active &&
                product.Type == ProductType.Stocked)
            .OrderBy(static product => product.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(product => new LabelPreviewProduct(
                product.Uid,
                product.Name,
                subjectBuilder.Build(product, batch: null)))
            .Where(static each => each.Subject.Barcode.Length > 0)
            .Take(30);

        return [.. eligible];
    }

    private LabelPreviewProduct ReadLabelPreviewSample() => LabelPreviewSamples.Create(
        NewLabelSubjectBuilder(),
        InterfaceLanguages,
        FormatterNow(),
        DateOnly.FromDateTime(Clock.Effective.DateTime));

    private Task<GuardedOutcome<TResult>> InvokeLabelWrite<
        TRequest,
        TResult>(Func<UserActor, TRequest, CancellationToken, Task<GuardedOutcome<TResult>>> write, TRequest request)
    {
        // With no signed-in user the write is never started; the caller gets a denial naming the
        // label template right as not held, whichever of the four writes it was.
        if (Permissions.UserUid is null)
        {
            var denied = new GuardedOutcome<TResult>(
                GuardVerdict.PermissionDenied, default,
                TalroVia.Application.Security.Permissions.LabelTemplateManage, PermissionLimit.NotHeld, 0);
            return Task.FromResult(denied);
        }

        var actor = Permissions.BeginActionAs();
        // The write runs on the thread pool so the store work stays off the UI thread. Its token
        // is None, so once started it cannot be cancelled from here.
        return Task.Run(() => write(actor, request, CancellationToken.None));
    }

    /// <summary>Routes to the Barcode Labels destination, remembering the run's origin for its one activation.
    /// Returns false when it cannot be routed, and forgets the pending origin again, so a later, unrelated open
    /// of the page is not mistaken for a return.</summary>
    internal bool RouteToBarcodeLabels(BarcodeLabelsIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        var destination = intent.Page;
        // The intent is set before navigating because activating the destination takes it back
        // through TakeBarcodeLabelsIntent. Setting it afterwards would let the page open without
        // its origin.
        pendingBarcodeLabelsIntent = intent;

        var shell = ComposeShell();
        // If the page is already selected, navigating to it may not activate it again, so the
        // destination is composed and shown directly. That lets it take the pending intent.
        if (shell.Selected?.Destination == destination &&
            showScreen is not null)
        {
            showScreen(ComposeDestination(destination));
            return true;
        }

        if (shell.NavigateTo(destination))
            return true;

        // The intent is cleared when routing fails, so a later, unrelated open of the page is not
        // read as this run's return.
        pendingBarcodeLabelsIntent = null;
        return false;
    }

    private BarcodeLabelsIntent? TakeBarcodeLabelsIntent(NavigationDestination destination)
    {
        var intent = pendingBarcodeLabelsIntent;
        // An intent for a different page is left pending, not cleared. Only the destination it
        // names can take it.
        if (intent is null || intent.Page != destination)
            return null;

        // It is cleared on take, so the origin applies to one activation only.
        pendingBarcodeLabelsIntent = null;
        return intent;
    }

    /// <summary>The station's first active label printer, if any — the run's destination default.</summary>
    private BarcodeLabelsPrinterFacts BarcodeLabelsPrinter()
    {
        // This takes the first matching printer in the store's order and ignores IsDefault, unlike
        // ReadLabelDeviceFacts. The two can name different printers.
        var printer = LabelPrinter();
        if (printer is null)
            return BarcodeLabelsPrinterFacts.None;

        return new BarcodeLabelsPrinterFacts(
            true,
            printer.Name,
            printer.Profile.Language,
            printer.Profile.DotsPerInch,
            printer.Target,
            false);
    }

    /// <summary>
    /// The serialized, sellable units of a product (or of each of its variants) that one print run can put a
    /// label on. A variant is only named when the product itself is not a variant.
    /// </summary>
    public LabelDeviceChoices? LabelRunDevicesOf(Guid productUid)
    {
        var product = Products.Find(productUid);
        if (product is null)
            return null;

        var categories = new List<LabelProduct>();
        if (product.IsVariant)
        {
            categories.Add(product);
        }
        else
        {
            var variants = Products.VariantsOf(product.Uid, false);
            if (variants is { Count: > 0 })
                categories.AddRange(Products.FindMany(variants.Select(each => each.Uid).ToList()));
            else
                categories.Add(product);
        }
        // Only active, serial-tracked products (or variants) count. If none qualify the result is
        // null rather than an empty choice list.
        var serialized = categories.Where(each => each.SerialTracked && each.State == ProductState.Active).ToList();
        if (serialized.Count == 0)
            return null;

        // The printable units are the ones that can be sold — held in stock at the selling location and not
        // awaiting a price.
        var sellableLocation = SellableLocationOrNone();
        var choices = new List<LabelDeviceChoice>();
        foreach (var category in serialized)
        {
            // A variant name is only added when a parent was asked for. For example, "Phone 128GB"
            // under parent "Phone" becomes "128GB".
            var variantName = category.IsVariant && !product.IsVariant ? VariantWords(category.Name, product.Name) : string.Empty;
            foreach (var unit in LabelReadyUnits(category, sellableLocation))
                choices.Add(new LabelDeviceChoice(unit.Uid, variantName, unit.SerialNo,
                    unit.OtherCodesText, unit.Condition, unit.SellingPrice ?? category.RetailPrice));
        }
        // This can carry an empty list when serial-tracked products exist but no unit is
        // label-ready.
        return new LabelDeviceChoices(product.Name, choices);
    }

    /// <summary>One line per distinct product, each serialised product expanded into its label-ready units.</summary>
    public IReadOnlyList<LabelRunSourceLine> LabelRunLinesOfProductsWithDevices(IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        // Duplicate uids collapse to one line each, with quantity 1 and no device. Serialised
        // products are then expanded to their units.
        List<LabelRunSourceLine> lines = [.. productUids.Distinct()
            .Select(uid => new LabelRunSourceLine(uid, 1, Guid.Empty, default, null, null))];
        return LabelWithDeviceUnits(lines);
    }

    /// <summary>A product with no in-stock unit at the selling location yields nothing, so a device the seller
    /// cannot sell is never offered to print.</summary>
    private List<Serial> LabelReadyUnits(LabelProduct product, Guid? location, Guid? receiptUid = null)
    {
        // A device offered from a receipt is not stock at a location, so it needs no location to be stock at.
        if (receiptUid is null && location is null)
            return [];

        // A held unit with a serial number: the one on the receipt, or one at the location not awaiting its price.
        return SerialRecords.List(new SerialQuery(product.Uid))
            .Where(unit => unit.State == SerialState.InStock && unit.SerialNo.Length > 0 &&
                (receiptUid is not null
                    ? unit.ReceiptUid == receiptUid
                    : unit.LocationUid == location &&
                        !DeviceCompleteness.NeedsPrice(unit.BoughtFromCustomer, unit.SellingPrice, product.RetailPrice)))
            .Reverse()
            .ToList();
    }

    /// <summary>Expands every line of a serialised product into one line per label-ready unit, each unit once,
    /// with its serial and its own facts taken against the business country. Lines that already carry a device,
    /// or whose product is not serialised, stay as they are.</summary>
    /// <param name="lines">The lines to enrich.</param>
    /// <param name="receiptUid">
    /// When printing from a completed sale, the receipt the lines belong to — the device is read from it, not
    /// from stock. Passing none reads in-stock units at the selling location.
    /// </param>
    private IReadOnlyList<LabelRunSourceLine> LabelWithDeviceUnits(
        IReadOnlyList<LabelRunSourceLine> lines, Guid? receiptUid = null)
    {
        if (lines.Count == 0)
            return lines;

        // Lines whose product is not found are missing from byUid and pass through untouched.
        var byUid = Products.FindMany([.. lines.Select(static line => line.ProductUid).Distinct()])
            .ToDictionary(static each => each.Uid);
        // When no product in the lines is serialised, the input list itself is returned unchanged.
        if (!byUid.Values.Any(static each => each.SerialTracked))
            return lines;

        var country = BusinessCountryOf();
        var defaultLocation = SellableLocationOrNone();
        // A unit is claimed once across all lines, so two lines for the same product do not print
        // its devices twice.
        var claimed = new HashSet<Guid>();
        var enriched = new List<LabelRunSourceLine>(lines.Count);
        foreach (var line in lines)
        {
            // Already carries its device, or the product is not serialised: nothing to enrich.
            if (line.Device is not null || !byUid.TryGetValue(line.ProductUid, out var product) || !product.SerialTracked)
            {
                enriched.Add(line);
                continue;
            }

            // A serialised line with no label-ready unit yields nothing and is dropped from the
            // run.
            foreach (var unit in LabelReadyUnits(product, defaultLocation, receiptUid))
            {
                if (!claimed.Add(unit.Uid))
                    continue;
                enriched.Add(LabelLineOfDevice(unit, country));
            }
        }
        return enriched;
    }

    /// <summary>The source line one serialised unit is printed from — its facts taken against the country the
    /// label is shown in, exactly one copy. A filtered line arrives with its device already set, and
    /// <see cref="LabelWithDeviceUnits"/> skips it.</summary>
    private static LabelRunSourceLine LabelLineOfDevice(Serial unit, string country)
    {
        // The unit's own facts and note, taken against the country the label is shown in.
        var own = TalroVia.Domain.Inventory.UnitFactsCopy.Take(unit.Condition, unit.BatteryHealthPercent,
            unit.BatteryCycleCount, unit.ConditionNote, unit.Facts, country, unit.Codes);
        // One copy per unit, because each label names a single device.
        return new LabelRunSourceLine(unit.ProductUid, 1, System.Guid.Empty, default, null,
            new LabelDevice(unit.Uid, unit.SerialNo, own, unit.SellingPrice, unit.MinPrice));
    }

    /// <summary>The variant's own words: its name without the parent's name it starts with, or the whole name
    /// when nothing else is left.</summary>
    private static string VariantWords(string variantName, string parentName)
    {
        // Ordinal prefix match: a parent name that differs only in case is not stripped. An empty
        // parent name keeps the whole variant name.
        if (parentName.Length > 0 && variantName.StartsWith(parentName, StringComparison.Ordinal))
        {
            // Separators left between the two names are trimmed. For example, "Phone - Blue" under
            // "Phone" gives "Blue". If only separators remain, the full name is kept.
            var words = variantName[parentName.Length..].Trim(' ', '-', '/', ',', '·', '–');
            if (words.Length > 0)
                return words;
        }
        return variantName;
    }

    /// <summary>The one label run sender, created on first use.</summary>
    public LabelRunSender LabelRunSender => labelRunSender ??= new LabelRunSender(PrintLabels, LabelSheetCursors);

    /// <summary>
    /// This is created on first use against the shared writer and reused after that.
    /// </summary>
    private ILabelRunReads LabelRunReads => labelRunReads ??= new SqliteLabelRunReads(writer);

    /// <summary>
    /// Promotion reads are priced in the base currency fixed at first use.
    /// </summary>
    private IPromotionLabelReads PromotionLabelReads =>
        promotionLabelReads ??= new SqlitePromotionLabelReads(writer, BaseCurrency);

    /// <summary>The promotion's products as label lines, a serialised product expanded into the held units the
    /// promotion admits. Each line carries the promotion so the label prices it as the sale would. Null when the
    /// promotion is not found.</summary>
    public LabelRunPromotionLines? LabelRunLinesOfPromotion(Guid promotionUid)
    {
        var source = PromotionLabelReads.Read(promotionUid);
        if (source is null)
            return null;

        var country = BusinessCountryOf();
        var lines = new List<LabelRunSourceLine>();
        foreach (var productUid in source.ProductUids)
        {
            var product = Products.Find(productUid);
            if (product is not null && product.SerialTracked)
            {
                var units = SerialRecords.List(new SerialQuery(productUid));
                // Held units with a serial whose condition the promotion admits.
                foreach (var unit in units)
                {
                    // Unlike LabelReadyUnits, this admits held units at any location and does not
                    // check for a pending price. Only the serial, the held state and the
                    // promotion's conditions decide.
                    if (unit.SerialNo.Length != 0 && SerialStateRules.IsHeld(unit.State) &&
                        PromotionConditions.Admits(source.DeviceConditions, unit.Condition))
                    {
                        // The unit's own facts and note, against the country the label is shown in.
                        var own = TalroVia.Domain.Inventory.UnitFactsCopy.Take(unit.Condition, unit.BatteryHealthPercent,
                            unit.BatteryCycleCount, unit.ConditionNote, unit.Facts, country, unit.Codes);
                        // Every line carries the promotion, so the label prices it as the sale
                        // would.
                        lines.Add(new LabelRunSourceLine(unit.ProductUid, 1, Guid.Empty,
                            default, source.Promotion,
                            new LabelDevice(unit.Uid, unit.SerialNo, own, unit.SellingPrice, unit.MinPrice)));
                    }
                }
            }
            else
            {
                // A product that is not serialised, or not found, stands as one line.
                lines.Add(new LabelRunSourceLine(productUid, 1, Guid.Empty, default, source.Promotion,
                    null));
            }
        }
        return new LabelRunPromotionLines(source.Promotion, lines);
    }

    public ChangeLabelDesignOperation ChangeLabelDesign { get; private set; } = null!;
    public ChangeLabelStockOperation ChangeLabelStock { get; private set; } = null!;
    public AssignLabelDesignOperation AssignLabelDesign { get; private set; } = null!;
    public ILabelDesignStore LabelDesigns { get; private set; } = null!;
    public ILabelStockStore LabelCustomStocks { get; private set; } = null!;
    public ILabelDesignAssignmentStore LabelDesignAssignments { get; private set; } = null!;
    public ILabelSheetCursorStore LabelSheetCursors { get; private set; } = null!;
}
