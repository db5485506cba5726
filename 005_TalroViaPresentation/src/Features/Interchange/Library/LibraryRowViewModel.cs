using System.ComponentModel;
using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.Interchange.Library;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.Features.Interchange.Library;

/// <summary>One row of the library picker - a family, a single product, or one configured variant of an expanded family.</summary>
/// <remarks>
/// <para>
/// A row carries everything it displays - pack, price, match - as plain values worked out when the row is made.
/// Nothing in a row resolves at bind time.
/// </para>
/// <para>
/// A family row's variants are filled in by <see cref="LibraryRowViewModel.KeepVariants"/>, which takes the family's variant
/// list exactly as it is given, and <see cref="LibraryRowViewModel.SetExpanded"/> shows it.
/// </para>
/// </remarks>
[EditionFeature(Feature.ProductImport)]
public sealed class LibraryRowViewModel : INotifyPropertyChanged
{
    private readonly Action<LibraryRowViewModel, bool> ticked;
    private readonly ILocaliser localiser;

    private bool isTicked;
    private bool applying;
    private bool isExpanded;

    /// <summary>Initialises a result row.</summary>
    /// <param name="found">One reduced search result.</param>
    /// <param name="facts">The item's pack sizes and price hints.</param>
    /// <param name="query">The query that produced the result - the match is marked against it.</param>
    /// <param name="localiser">The localiser.</param>
    /// <param name="formatter">Formats counts and money for display.</param>
    /// <param name="currency">The currency a price is shown in.</param>
    /// <param name="ticked">Called when the operator ticks or unticks the row - never while a selection is being applied.</param>
    public LibraryRowViewModel(LibrarySearchRow found, LibraryItemFacts facts, string query,
        ILocaliser localiser, IValueFormatter formatter, Currency currency, Action<LibraryRowViewModel, bool> ticked)
    {
        ArgumentNullException.ThrowIfNull(found);
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(ticked);

        this.ticked = ticked;
        this.localiser = localiser;
        Found = found;
        Facts = facts;
        Item = found.Item;
        Name = found.Item.Name;
        InShop = found.InShop;
        // A row already in the shop or discontinued can never be ticked; IsTicked refuses a true
        // value on such a row.
        CanTick = !found.InShop && !found.Item.Discontinued;
        InShopLabel = found.InShop ? localiser.Text(CatalogueLibraryPageStringKeys.RowInShop) : string.Empty;
        // An in-shop row shows only the in-shop label, never both, even when the item is also
        // discontinued.
        DiscontinuedLabel = found.Item.Discontinued && !found.InShop ? localiser.Text(CatalogueLibraryPageStringKeys.RowDiscontinued) : string.Empty;
        TickName = localiser.Text(CatalogueLibraryPageStringKeys.RowTickName, new Dictionary<string, string> { ["name"] = Name });

        SellPack = SellPackOf(facts);

        // The pack row shows the base unit, then the packs in ascending factor order. Four cells of space, so a longer
        // ladder is clipped, never wrapped into a second row.
        string[] packCodes = [found.Item.UnitCode, .. facts.Packs.OrderBy(pack => pack.Factor).Select(pack => pack.Code)];

        // Empty codes are dropped and duplicates removed ignoring case, so a pack whose code
        // equals the base unit ("pcs" and "PCS") takes one cell, not two. Take(4) keeps the base
        // unit first and clips the rest.
        string[] displayed = packCodes.Where(code => code.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(4).ToArray();
        Pack0 = Label(displayed, 0);
        Pack1 = Label(displayed, 1);
        Pack2 = Label(displayed, 2);
        Pack3 = Label(displayed, 3);

        PriceText = PriceOf(found.Item, SellPack, formatter, currency);

        // MRP is a base-unit figure, so a row hint is scaled up to the sell pack the same way a price is.
        decimal? baseMrp = found.Item.MrpHint;
        LibraryPackFacts? mrpPack = SellPack;
        // With no MRP hint the result stays null and MrpText is empty. With no pack, the hint is
        // shown unscaled. Example: hint 12.50 with a sell pack of factor 10 shows 125.00.
        decimal? mrp = baseMrp is { } mrpHint && mrpPack is { } mrpMultiplier
            ? mrpHint * mrpMultiplier.Factor
            : found.Item.MrpHint;
        MrpText = Formatted(mrp, formatter, currency);

        Category = found.Item.Category;
        Brand = found.Item.Brand;
        Sku = found.Item.Sku;
        Barcode = found.Item.Barcode;
        VariantsText = found.OptionCount > 0
            ? formatter.Count(found.OptionCount)
            : string.Empty;
        // The note is only built when a price is shown, so HasPriceNote follows HasPriceText.
        PriceNote = PriceText.Length == 0
            ? string.Empty
            : localiser.Text(CatalogueLibraryPageStringKeys.RowPriceNote, new Dictionary<string, string>
            {
                // The note names the sell pack, which is the pack the price is quoted against.
                // A catalogue without a unit column gives its products the import's default unit.
                ["pack"] = (SellPack?.Code ?? (found.Item.UnitCode.Length > 0 ? found.Item.UnitCode : TalroVia.Application.Interchange.Products.ProductImportLimits.DefaultUnitCode)).ToLowerInvariant(),
                ["version"] = found.Item.PriceHintVersion.Length > 0 ? found.Item.PriceHintVersion : found.Item.CatalogueVersion,
            });
        FamilyLine = found.OptionCount > 0
            ? localiser.Text(CatalogueLibraryPageStringKeys.RowFamily,
                new Dictionary<string, string> { ["count"] = formatter.Count(found.OptionCount) })
            : string.Empty;

        (NameSegments, DetailSegments, LeadLabel) = Mark(found.Item, query, localiser, FamilyLine);
    }

    /// <summary>Initialises a variant row - one configured option of an expanded family - under its family's row.</summary>
    private LibraryRowViewModel(LibraryRowViewModel family, LibraryOptionFacts option,
        ILocaliser localiser, IValueFormatter formatter, Currency currency)
    {
        this.localiser = localiser;
        // A variant line shares the family's callback, so ticking a variant reports the variant
        // row, not the family.
        ticked = family.ticked;
        Found = family.Found;
        Facts = LibraryItemFacts.None;
        Item = family.Item;
        IsVariantLine = true;
        Family = family;
        OptionUid = option.ItemUid;
        Name = option.ColumnLabel.Length > 0
            // The row and column labels together.
            ? localiser.Text(CatalogueLibraryPageStringKeys.FamilyOptionLabel, new Dictionary<string, string>
            {
                ["row"] = option.RowLabel,
                ["column"] = option.ColumnLabel,
            })
            : option.RowLabel;
        // For a variant line, InShop means the option is unavailable, not that the product is
        // already stocked.
        InShop = !option.Available;
        CanTick = option.Available;
        InShopLabel = option.Available ? string.Empty : localiser.Text(CatalogueLibraryPageStringKeys.RowVariantUnavailable);
        DiscontinuedLabel = string.Empty;
        TickName = localiser.Text(CatalogueLibraryPageStringKeys.RowTickName, new Dictionary<string, string> { ["name"] = Name });

        // A configured option carries no pack ladder of its own; its price and MRP are the option's own hints.
        Pack0 = Pack1 = Pack2 = Pack3 = string.Empty;
        PriceText = Formatted(option.PriceHint, formatter, currency);
        MrpText = Formatted(option.MrpHint, formatter, currency);
        PriceNote = string.Empty;
        FamilyLine = string.Empty;
        Category = Brand = Sku = Barcode = VariantsText = string.Empty;
        // Variant names are never marked against the query, and a variant line has no detail line
        // or lead label.
        NameSegments = SearchText.Plain(Name);
        DetailSegments = [];
        LeadLabel = string.Empty;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether this row is one configured variant of an expanded family.</summary>
    public bool IsVariantLine { get; }

    /// <summary>The family row a variant line belongs to; <c>null</c> on a result row.</summary>
    public LibraryRowViewModel? Family { get; }

    /// <summary>The variant's own item uid.</summary>
    public Guid OptionUid { get; }

    /// <summary>Whether this is a result row - a family, a single product, or one of them with its variants open.</summary>
    public bool IsResult => !IsVariantLine;

    /// <summary>Whether the tick control is on a row - a result row always is; a variant line only while its option is available.</summary>
    public bool ShowsTick => IsResult || CanTick;

    /// <summary>The item's category.</summary>
    public string Category { get; }

    /// <summary>The item's brand.</summary>
    public string Brand { get; }

    /// <summary>The stock number in the interchange file.</summary>
    public string Sku { get; }

    /// <summary>The scannable barcode.</summary>
    public string Barcode { get; }

    /// <summary>Whether the row has a detail line worth reading.</summary>
    public bool HasDetail => DetailSegments.Count > 0;

    /// <summary>Whether the row has a price note worth showing.</summary>
    public bool HasPriceNote => PriceNote.Length > 0;

    /// <summary>Whether the row has a stock number.</summary>
    public bool HasSku => Sku.Length > 0;

    /// <summary>Whether the row has a barcode.</summary>
    public bool HasBarcode => Barcode.Length > 0;

    /// <summary>The row's maximum retail price, scaled to its sell pack; empty when the file carries no MRP.</summary>
    public string MrpText { get; }

    /// <summary>How many configured variants the family has; empty on a single-product row.</summary>
    public string VariantsText { get; }

    /// <summary>Whether the row can be expanded into its family's variants.</summary>
    public bool CanExpand => !IsVariantLine && Found.OptionCount > 0;

    /// <summary>Whether the row's variants are currently shown.</summary>
    public bool IsExpanded => isExpanded;

    /// <summary>What activating the expand control announces - labelled for this row.</summary>
    public string ExpandName => localiser.Text(isExpanded
        ? CatalogueLibraryPageStringKeys.RowCollapse
        : CatalogueLibraryPageStringKeys.RowExpand, new Dictionary<string, string> { ["name"] = Name });

    /// <summary>The variant rows under this family, in option order; <c>null</c> until they are kept.</summary>
    public IReadOnlyList<LibraryRowViewModel>? Variants { get; private set; }

    /// <summary>Fills <see cref="Variants"/> from the family's options.</summary>
    /// <remarks>
    /// Exactly as given - no cap is applied here.
    /// </remarks>
    public IReadOnlyList<LibraryRowViewModel> KeepVariants(IReadOnlyList<LibraryOptionFacts> options, IValueFormatter formatter, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Each call builds fresh rows and replaces Variants; ticks on earlier variant rows are not
        // carried over.
        var variants = options.Select(option => new LibraryRowViewModel(this, option, localiser, formatter, currency)).ToArray();
        Variants = variants;
        return variants;
    }

    /// <summary>Shows or hides the family's variants.</summary>
    /// <param name="value">Whether the variants are shown.</param>
    public void SetExpanded(bool value)
    {
        // The early return means no change notifications are raised when the state is unchanged.
        if (isExpanded == value)
        {
            return;
        }

        isExpanded = value;
        Notify(nameof(IsExpanded));
        Notify(nameof(ExpandName));
    }

    /// <summary>The reduced search result this row stands for.</summary>
    public LibrarySearchRow Found { get; }

    /// <summary>The packaging and price facts the row displays.</summary>
    public LibraryItemFacts Facts { get; }

    /// <summary>The library item.</summary>
    public LibraryItem Item { get; }

    /// <summary>The item name as printed in the interchange file.</summary>
    public string Name { get; }

    /// <summary>Whether the item already exists in this shop - imported, or created from it before.</summary>
    public bool InShop { get; }

    /// <summary>Whether the row can be selected - not while the product is already in the shop or discontinued.</summary>
    public bool CanTick { get; }

    /// <summary>"In the shop" - shown on rows that would re-import an existing product.</summary>
    public string InShopLabel { get; }

    /// <summary>Whether <see cref="InShopLabel"/> is shown.</summary>
    public bool HasInShopLabel => InShopLabel.Length > 0;

    /// <summary>"Discontinued" - the item is no longer sold, so it cannot be taken again.</summary>
    public string DiscontinuedLabel { get; }

    /// <summary>Whether <see cref="DiscontinuedLabel"/> is shown.</summary>
    public bool HasDiscontinuedLabel => DiscontinuedLabel.Length > 0;

    /// <summary>The spoken name of the row's tick control - the product, not "selected".</summary>
    public string TickName { get; }

    /// <summary>The biggest pack - the one the row's price is quoted for; <c>null</c> when the file defines no pack.</summary>
    public LibraryPackFacts? SellPack { get; }

    /// <summary>The first pack code in the row's pack ladder, uppercase; empty when there are fewer packs than that.</summary>
    public string Pack0 { get; }

    /// <summary>The second pack code, uppercase.</summary>
    public string Pack1 { get; }

    /// <summary>The third pack code, uppercase.</summary>
    public string Pack2 { get; }

    /// <summary>The fourth pack code, uppercase.</summary>
    public string Pack3 { get; }

    /// <summary>Whether the ladder has its first pack.</summary>
    public bool HasPack0 => Pack0.Length > 0;

    /// <summary>Whether the ladder has its second pack.</summary>
    public bool HasPack1 => Pack1.Length > 0;

    /// <summary>Whether the ladder has its third pack.</summary>
    public bool HasPack2 => Pack2.Length > 0;

    /// <summary>Whether the ladder has its fourth pack.</summary>
    public bool HasPack3 => Pack3.Length > 0;

    /// <summary>The row's price, or an empty string when no price is on file.</summary>
    public string PriceText { get; }

    /// <summary>The price hint's pack and version, shown where <see cref="PriceText"/> is shown.</summary>
    public string PriceNote { get; }

    /// <summary>The "N variants" line for a family; empty on a single-product row.</summary>
    public string FamilyLine { get; }

    /// <summary>The item name, with the match marked when the query was found in it.</summary>
    public IReadOnlyList<TextSegment> NameSegments { get; }

    /// <summary>The lead match, brand, generic name and family line, joined, with the match marked.</summary>
    public IReadOnlyList<TextSegment> DetailSegments { get; }

    /// <summary>The small label beside a lead match - what the query matched on; empty when there is no lead match.</summary>
    public string LeadLabel { get; }

    /// <summary>Whether the row is currently selected for import.</summary>
    public bool IsTicked
    {
        get => isTicked;
        set
        {
            // Unticking is always allowed, so a row that lost CanTick can still be cleared.
            // Setting the same value does nothing and reports nothing.
            if (isTicked == value || (value && !CanTick))
            {
                return;
            }

            isTicked = value;
            Notify(nameof(IsTicked));

            // While SetTicked is applying a tick made elsewhere, the change is shown but not
            // reported back, which keeps the callback from firing again in a loop.
            if (!applying)
            {
                ticked(this, value);
            }
        }
    }

    /// <summary>Shows a tick made elsewhere without reporting it back.</summary>
    /// <param name="value">The state to show.</param>
    public void SetTicked(bool value)
    {
        if (isTicked == value)
        {
            return;
        }

        // The flag is cleared in finally, so a throwing PropertyChanged handler cannot leave the
        // row silently swallowing later operator ticks.
        applying = true;
        try
        {
            isTicked = value;
            Notify(nameof(IsTicked));
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>The product's biggest pack, or <c>null</c> when the file defines no pack.</summary>
    public static LibraryPackFacts? SellPackOf(LibraryItemFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);

        // Ties on factor keep the first pack in list order, because OrderByDescending is a stable
        // sort.
        return facts.Packs.Count == 0 ? null : facts.Packs.OrderByDescending(pack => pack.Factor).First();
    }

    private static string Label(string[] codes, int index) => index >= codes.Length ? string.Empty : codes[index].ToUpperInvariant();

    private static string PriceOf(LibraryItem item, LibraryPackFacts? pack, IValueFormatter formatter, Currency currency)
    {
        // A pack's own price wins; without one, the item's per-base-unit price is scaled up by the pack's factor.
        var price = pack is { } chosen ? chosen.PriceHint ?? item.PriceHint * chosen.Factor : item.PriceHint;

        return Formatted(price, formatter, currency);
    }

    private static string Formatted(decimal? price, IValueFormatter formatter, Currency currency)
    {
        // Zero and negative prices are treated as "no price", the same as null, so the cell is
        // left blank rather than showing 0.
        if (price is not { } value || value <= 0)
        {
            return string.Empty;
        }

        try
        {
            return formatter.Amount(Money.FromDecimal(value, currency));
        }
        catch (ArgumentOutOfRangeException)
        {
            return string.Empty;
        }
    }

    /// <summary>The name and detail lines, with the match marked.</summary>
    private static (IReadOnlyList<TextSegment> Name, IReadOnlyList<TextSegment> Detail, string LeadLabel) Mark(LibraryItem item,
        string query, ILocaliser localiser, string familyLine)
    {
        var separator = localiser.Text(FindProductStringKeys.DetailSeparator);
        var name = SearchText.Plain(item.Name);
        var detail = new List<IReadOnlyList<TextSegment>>();
        var leadLabel = string.Empty;

        HighlightField? matched = null;

        // With an empty query nothing is marked, and the detail line holds only brand, generic
        // name and family line.
        if (query.Length > 0)
        {
            var mark = SearchHighlight.Compute(query, new ProductFields(
                item.Name,
                Category: item.Category.Length > 0 ? item.Category : null,
                Brand: item.Brand.Length > 0 ? item.Brand : null,
                GenericName: item.GenericName.Length > 0 ? item.GenericName : null,
                SaltComposition: item.SaltComposition.Length > 0 ? item.SaltComposition : null,
                Tags: item.Tags.Length > 0 ? item.Tags.Split('|', StringSplitOptions.RemoveEmptyEntries) : null,
                Sku: item.Sku.Length > 0 ? item.Sku : null,
                Barcodes: item.Barcode.Length > 0 ? [item.Barcode] : null));

            // Marks are applied only when the highlighted text is exactly the item name, so the
            // spans always index into the text being shown.
            if (mark.Name is { } name1 && string.Equals(name1.Text, item.Name, StringComparison.Ordinal))
            {
                name = SearchText.Of(item.Name, name1.Spans);
            }

            // The lead match goes first in the detail line.
            if (mark.Lead is { } lead)
            {
                matched = lead.Field;
                leadLabel = localiser.Text(LabelOf(lead.Field));
                detail.Add(SearchText.Of(lead.Text, lead.Spans));
            }
        }

        // The brand or generic name is left out when it is already the lead match, so it does not
        // appear twice.
        if (item.Brand.Length > 0 && matched != HighlightField.Brand)
        {
            detail.Add(SearchText.Plain(item.Brand));
        }

        if (item.GenericName.Length > 0 && matched != HighlightField.GenericName)
        {
            detail.Add(SearchText.Plain(item.GenericName));
        }

        if (familyLine.Length > 0)
        {
            detail.Add(SearchText.Plain(familyLine));
        }

        return (name, SearchText.Join(detail, separator), leadLabel);
    }

    /// <summary>The label that names where a match was found.</summary>
    private static ResourceKey LabelOf(HighlightField field) => field switch
    {
        HighlightField.Brand => FindProductStringKeys.LabelBrand,
        HighlightField.Category => FindProductStringKeys.LabelCategory,
        HighlightField.GenericName => FindProductStringKeys.LabelGenericName,
        HighlightField.SaltComposition => FindProductStringKeys.LabelSalt,
        HighlightField.Tag => FindProductStringKeys.LabelTag,
        HighlightField.Barcode => FindProductStringKeys.LabelBarcode,
        _ => FindProductStringKeys.LabelCloseMatch,
    };

    private void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
