using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Security;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Assembles every Bulk Create operation: the shop snapshot, the existing-product matcher, the library suggestion, the check,
    /// the purchase recorder and the bulk creation itself.
    /// </summary>
    private void ConstructBulkCreateOperations(TalroVia.Application.Interchange.Products.IProductImportExecutor executor)
    {
        this.bulkCreateShop = new BulkCreateShop(this.importSnapshots);
        // The same matcher instance serves both the library suggestion and the check, so both
        // judge existing products alike.
        BulkCreateExistingMatcher bulkCreateMatch = new BulkCreateExistingMatcher(this.searchCatalogueHost, new ProductStoreBulkCreateShopProducts(this.Products, new TalroVia.Application.Inventory.CounterStockReader(this.Units, this.StockPositions, this.ReorderLevels, () => this.SellableLocationOrNone())));

        this.SuggestBulkCreateFromLibrary = new SuggestBulkCreateFromLibraryOperation(
            new BulkCreateLibrarySuggester(this.Library, this.libraryStore, bulkCreateMatch),
            CurrentImportEditionView,
            this.audit,
            this.BranchUid,
            () => this.RegisterUid,
            new TalroVia.Application.Security.BranchRoleSource(token => this.BranchRole.CurrentAsync(token)));

        // One tax-group resolver is shared by the check and the creation, so both map a rate to
        // the same group.
        System.Func<decimal, Guid?> resolveTaxGroup = rate => ProductTaxRates.FindGroup(rate);

        this.CheckBulkCreate = new CheckBulkCreateOperation(
            this.bulkCreateShop,
            CurrentImportEditionView,
            this.BaseCurrency,
            this.audit,
            this.BranchUid,
            () => this.RegisterUid,
            resolveTaxGroup,
            new TalroVia.Application.Security.BranchRoleSource(token => this.BranchRole.CurrentAsync(token)),
            bulkCreateMatch,
            () => this.Catalog.NewProductsStartAsMedicine());

        // The predicate treats a product as medicine either by its flag or by carrying medicine
        // details; an unknown product counts as not medicine.
        this.BulkCreatePurchase = new BulkCreatePurchaseRecorder(this.Procurement.Record, this.StockedProducts, this.Suppliers, productUid =>
        {
            TalroVia.Domain.Catalog.Product? product = this.Products.Find(productUid);
            return product is not null && (product.IsMedicine || product.CarriesMedicineDetails);
        }, () => this.SellableLocationOrNone() ?? System.Guid.Empty, this.BaseCurrency, new TalroVia.Application.Security.BranchRoleSource(token => this.BranchRole.CurrentAsync(token)), this.supplierPaymentService);

        this.CreateProductsInBulk = new CreateProductsInBulkOperation(this.importSnapshots, executor, CurrentImportEditionView, this.importCommit, this.bulkCreateShop, this.BaseCurrency, this.audit, this.BranchUid, () => this.RegisterUid, this.Library, resolveTaxGroup, new TalroVia.Application.Security.BranchRoleSource(token => this.BranchRole.CurrentAsync(token)), this.EnsureSalesTaxGroup, this.BulkCreatePurchase, () => this.Catalog.NewProductsStartAsMedicine());
    }

    /// <summary>
    /// Reads the Bulk Create page's three chooser rosters from the shop snapshot - categories by their path, brands and units, each
    /// without the archived ones - and its two suggestion lists (dosage forms and storage conditions) from the interface language.
    /// </summary>
    private TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateChoiceLists ReadBulkCreateChoices()
    {
        TalroVia.Application.Interchange.Products.ImportSnapshot snapshot = this.bulkCreateShop.Current();

        Dictionary<Guid, TalroVia.Application.Interchange.Products.ImportCategory> categoryByUid = snapshot.Categories.ToDictionary(each => each.Uid);

        List<TalroVia.Application.Interchange.BulkEdit.BulkEditChoice> categories = [];

        foreach (TalroVia.Application.Interchange.Products.ImportCategory each in snapshot.Categories)
        {
            // A category is skipped when it or its direct parent is archived; a grandparent's
            // archiving is not checked here, so a category two levels under an archived one still
            // appears.
            if (each.IsArchived || (each.ParentUid is Guid parentUid && categoryByUid.TryGetValue(parentUid, out TalroVia.Application.Interchange.Products.ImportCategory? parent) && parent.IsArchived))
                continue;

            List<string> path = [each.Name];

            TalroVia.Application.Interchange.Products.ImportCategory ancestor = each;

            // The walk stops after eight ancestors or at the first parent missing from the
            // snapshot, so a parent cycle cannot loop forever and a path never exceeds nine names.
            // For example, a chain Drinks > Hot > Tea yields "Drinks > Hot > Tea".
            for (int depth = 0; depth < 8 && ancestor.ParentUid is Guid nextUid && categoryByUid.TryGetValue(nextUid, out TalroVia.Application.Interchange.Products.ImportCategory? next); depth++)
            {
                path.Insert(0, next.Name);

                ancestor = next;
            }

            categories.Add(new TalroVia.Application.Interchange.BulkEdit.BulkEditChoice(each.Uid, null, string.Join(" > ", path), null));
        }

        // Categories are sorted by their full path text, case-insensitively, so children group
        // under their root's name.
        categories.Sort((left, right) => System.StringComparer.OrdinalIgnoreCase.Compare(left.Title, right.Title));

        List<TalroVia.Application.Interchange.BulkEdit.BulkEditChoice> brands = snapshot.Brands
            .Where(brand => !brand.IsArchived)
            .Select(brand => new TalroVia.Application.Interchange.BulkEdit.BulkEditChoice(brand.Uid, null, brand.Name, null))
            .OrderBy(brand => brand.Title, System.StringComparer.OrdinalIgnoreCase)
            .ToList();

        List<TalroVia.Application.Interchange.BulkEdit.BulkEditChoice> units = snapshot.Units
            .Where(unit => !unit.IsArchived)
            .Select(unit =>
            {
                // A unit with an empty name falls back to its code, so every choice has a visible
                // title.
                string name = unit.Name.Length > 0 ? unit.Name : unit.Code;

                // The abbreviation is shown only when non-empty and different from the title
                // ignoring case; for a unit named "kg" with abbreviation "KG" it is dropped.
                return new TalroVia.Application.Interchange.BulkEdit.BulkEditChoice(null, unit.Code, name, unit.Abbreviation.Length > 0 && !string.Equals(unit.Abbreviation, name, System.StringComparison.OrdinalIgnoreCase) ? unit.Abbreviation : null);
            })
            .ToList();

        return new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateChoiceLists(categories, brands, units, [.. SuggestionsOf(TalroVia.Presentation.Localisation.ProductsStringKeys.DosageFormSuggestions)], [.. SuggestionsOf(TalroVia.Presentation.Localisation.ProductsStringKeys.StorageConditionSuggestions)]);
    }

    /// <summary>
    /// The options picker's vocabulary - the variants catalogue's every attribute and value, read anew on each invocation, together
    /// with the option code pattern and whether the person may edit products.
    /// </summary>
    private System.Func<TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateOptionVocabulary> ReadBulkCreateOptionVocabulary() => () =>
    {
        List<TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateOptionGroup> groups = [];

        foreach (TalroVia.Domain.Catalog.ProductAttribute attribute in this.Variants.Attributes(false))
            groups.Add(new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateOptionGroup(attribute, this.Variants.Values(attribute.Uid, false)));

        // The pattern places the parent code before the option codes, joined by a hyphen.
        return new TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreateOptionVocabulary(groups, "{PARENT}-{CODES}", System.String.Empty, this.Permissions.Has(TalroVia.Application.Security.Permissions.ProductEdit));
    };

    /// <summary>
    /// One options panel per invocation, each call building its own anew.
    /// </summary>
    private System.Func<TalroVia.Presentation.Features.Interchange.BulkCreate.IBulkCreateOptionsPanel> CreateBulkCreateOptionsPanel() => () => new TalroVia.Presentation.Features.Variants.BulkCreateOptions.BulkCreateOptionsPanelModel(this.InterfaceLanguages, this.FormatterNow());

    /// <summary>
    /// Builds the options panel's view around a given panel model.
    /// </summary>
    private static System.Func<TalroVia.Presentation.Features.Interchange.BulkCreate.IBulkCreateOptionsPanel, Avalonia.Controls.Control> BuildBulkCreateOptionsView() => panel => new TalroVia.Presentation.Features.Variants.BulkCreateOptions.BulkCreateOptionsPanel { DataContext = panel };

    /// <summary>
    /// The route to the Bulk Create page, or none when the shell cannot navigate there - so the Products page's own button stays
    /// disabled where no route is wired.
    /// </summary>
    private System.Action BulkCreateRoute()
    {
        // Returning null rather than a no-op action lets the caller tell that no route exists and
        // keep its button disabled.
        if (!this.ComposeShell().CanNavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.ProductsBulkCreate))
            return null;

        // The shell is composed again at invocation time rather than captured, so the action uses
        // whatever shell is current then.
        return () => this.ComposeShell().NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.ProductsBulkCreate);
    }

    /// <summary>
    /// The localised text holds its suggestions separated by '|'; blank entries are dropped and
    /// each is trimmed, so "Tablet| |Syrup " gives two suggestions.
    /// </summary>
    private string[] SuggestionsOf(TalroVia.Presentation.Localisation.ResourceKey key) => this.InterfaceLanguages.Text(key).Split('|', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);

    /// <summary>
    /// Reads the shop's live choosers into the bulk editor's four lists - the unarchived categories by their path, the brands, up to
    /// ten thousand active suppliers, and every attribute value named with its attribute.
    /// </summary>
    private TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserLists ReadBulkEditChooserLists()
    {
        // Archived categories are removed before the lookup is built, so a path stops at the first
        // archived ancestor instead of naming it.
        List<TalroVia.Domain.Catalog.Category> categories = this.Categories.List().Where(each => !each.IsArchived).ToList();

        Dictionary<Guid, TalroVia.Domain.Catalog.Category> byUid = categories.ToDictionary(each => each.Uid);

        TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem[] categoryItems = categories
            .Select(each => new TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem(each.Uid, CategoryPathOf(each, byUid), null))
            .ToArray();

        TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem[] brandItems = this.Brands.List()
            .Select(each => new TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem(each.Uid, each.Name, null))
            .ToArray();

        // Supplier listing is capped at ten thousand active suppliers; beyond that the chooser is
        // incomplete.
        TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem[] supplierItems = this.Suppliers.List(TalroVia.Application.Procurement.SupplierQuery.Active(10000))
            .Select(each => new TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem(each.Uid, each.Name, null))
            .ToArray();

        List<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem> attributeValues = [];

        foreach (TalroVia.Domain.Catalog.ProductAttribute attribute in this.Variants.Attributes(false))
            foreach (TalroVia.Domain.Catalog.ProductAttributeValue value in this.Variants.Values(attribute.Uid, false))
                attributeValues.Add(new TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserItem(value.Uid, value.Name, attribute.Name));

        return new TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChooserLists(categoryItems, brandItems, supplierItems, attributeValues);
    }

    /// <summary>
    /// The product names behind a selection, one find each - a product that is not found names nothing.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> NamesOfProducts(System.Collections.Generic.IReadOnlyList<System.Guid> uids)
    {
        List<string> names = [];

        // A product that is not found contributes an empty string, so the result keeps one entry
        // per uid in the same order.
        names.AddRange(uids.Select(uid => this.Products.Find(uid)?.Name ?? string.Empty));

        return names;
    }

    /// <summary>
    /// The display path of a category - its ancestor names, root first, at most eight of them above the category, joined by a chevron.
    /// </summary>
    private static string CategoryPathOf(TalroVia.Domain.Catalog.Category category, System.Collections.Generic.Dictionary<System.Guid, TalroVia.Domain.Catalog.Category> byUid)
    {
        List<string> path = [category.Name];

        TalroVia.Domain.Catalog.Category current = category;

        // As in the Bulk Create roster, at most eight ancestors are prepended and a missing parent
        // ends the path, which also bounds any parent cycle.
        for (int depth = 0; depth < 8 && current.ParentUid is Guid parentUid && byUid.TryGetValue(parentUid, out TalroVia.Domain.Catalog.Category? parent); depth++)
        {
            path.Insert(0, parent.Name);

            current = parent;
        }

        // This path uses a single guillemet as separator, unlike the "> " used by the Bulk Create
        // roster.
        return string.Join(" › ", path);
    }

    /// <summary>
    /// Shows the Products page through its destination's own "products this import added" intent, returning the route's outcome.
    /// </summary>
    private bool ShowProductsOfImportRecord(System.Guid recordUid) => this.RouteToProductsPage(TalroVia.Presentation.Navigation.ProductsIntent.AddedByImport(recordUid));

    /// <summary>
    /// Reads the library's sources under the acting permissions and passes the guard's verdict
    /// through with the result.
    /// </summary>
    private async Task<Presentation.Features.Interchange.Library.LibraryCall<IReadOnlyList<LibrarySource>>> ReadLibrarySourcesAsync(System.Threading.CancellationToken cancellationToken)
    {
        var outcome = await LibrarySources.InvokeAsync(Permissions.BeginActionAs(), true, cancellationToken);

        return new(outcome.Verdict, outcome.Result);
    }

    /// <summary>
    /// Searches one library page and attaches each row's pack facts; a denied or empty outcome
    /// returns the verdict with no page.
    /// </summary>
    private async Task<Presentation.Features.Interchange.Library.LibraryCall<Presentation.Features.Interchange.Library.LibraryPage>> SearchLibraryPageAsync(LibrarySearchRequest request, System.Threading.CancellationToken cancellationToken)
    {
        var outcome = await SearchLibrary.InvokeAsync(Permissions.BeginActionAs(), request, cancellationToken);

        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            return new(outcome.Verdict, null);
        }

        IReadOnlyList<System.Guid> uids = [.. outcome.Result.Rows.Select(row => row.Item.Uid)];

        // Cells are read without options for a search page, so each row's facts carry packs only
        // and an empty options list.
        IReadOnlyDictionary<System.Guid, LibraryItemCells> cellsByUid = await this.ReadLibraryCellsAsync(uids, false, cancellationToken);

        Dictionary<System.Guid, Presentation.Features.Interchange.Library.LibraryItemFacts> facts = [];

        // Every row gets a facts entry; a row with no cells gets packs read from null rather than
        // being left out.
        foreach (var uid in uids)
        {
            facts[uid] = new(
                Presentation.Features.Interchange.Library.LibraryCellReader.PacksOf(cellsByUid.TryGetValue(uid, out var read) ? read.Rows : null, false),
                []);
        }

        return new(outcome.Verdict, new Presentation.Features.Interchange.Library.LibraryPage(outcome.Result, facts));
    }

    /// <summary>
    /// The library facts of the given items - each found item's packs and its options, read in one call with the options included;
    /// an item with no cells is left out.
    /// </summary>
    private async Task<IReadOnlyDictionary<System.Guid, Presentation.Features.Interchange.Library.LibraryItemFacts>> ReadLibraryFactsAsync(IReadOnlyList<System.Guid> itemUids, System.Threading.CancellationToken cancellationToken)
    {
        // Options are included here, unlike the search page, so each found item's facts hold both
        // packs and options.
        IReadOnlyDictionary<System.Guid, LibraryItemCells> cellsByUid = await ReadLibraryCellsAsync(itemUids, true, cancellationToken);

        Dictionary<System.Guid, Presentation.Features.Interchange.Library.LibraryItemFacts> facts = [];

        foreach (var uid in itemUids)
        {
            if (cellsByUid.TryGetValue(uid, out var read))
            {
                facts[uid] = new(
                    Presentation.Features.Interchange.Library.LibraryCellReader.PacksOf(read.Rows, false),
                    [.. read.Options.Select(option => Presentation.Features.Interchange.Library.LibraryCellReader.OptionOf(option.Option, option.Rows, option.InShop))]);
            }
        }

        return facts;
    }
}
