using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Wording for the sale search-and-pick menu; <see cref="ProductPickRow"/>'s
/// copy.</summary>
public sealed class ProductPickerWords
{
    /// <summary>Joins a product row's detail facts: the code, the unit, the quantity.</summary>
    private const string DetailSeparator = " · ";

    /// <summary>
    /// How many <see cref="TalroVia.Application.Catalog.ParentVariant"/> names one
    /// spelled-out "Adds" line lists before the rest are counted, so one very large
    /// family still fits a list row.
    /// </summary>
    public const int MaxVariantNamesListed = 8;

    private readonly ILocaliser? localiser;
    private readonly IValueFormatter? formatter;
    private readonly Func<string, string>? unitName;
    private readonly Func<string, string>? noMatch;
    private readonly Func<ProductPick, string>? note;
    private readonly bool asksWhichVariant;

    /// <param name="asksWhichVariant">
    /// Whether committing this run's rows asks which of a family's variants the cashier
    /// meant. It decides between the two ways a family row can say what its tap adds:
    /// <i>"Chooses…"</i>, because a question is waiting, or the family's own variants
    /// spelled out, because a question is not.
    /// </param>
    public ProductPickerWords(
        ILocaliser? localiser,
        IValueFormatter? formatter = null,
        Func<string, string>? unitName = null,
        Func<string, string>? noMatch = null,
        Func<ProductPick, string>? note = null,
        bool asksWhichVariant = false)
    {
        this.localiser = localiser;
        this.formatter = formatter;
        this.unitName = unitName;
        this.noMatch = noMatch;
        this.note = note;
        this.asksWhichVariant = asksWhichVariant;
    }

    /// <summary>No lookup wired — values echo neutral; nothing mirrors a language.</summary>
    public static ProductPickerWords Empty { get; } = new(localiser: null);

    /// <summary>The localiser, for the views' one stable static label (the search prompt).</summary>
    public ILocaliser? Localiser => localiser;

    /// <summary>The key's text, or empty when no lookup is wired. For a view's stable label.</summary>
    public string Text(ResourceKey key) => localiser?.Text(key) ?? string.Empty;

    /// <summary>The row's title: a variant reads as its parent with its option words,
    /// anything else as its own name.</summary>
    public string Title(ProductPick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        // Every fallback returns the plain name. Without a localiser, a parent name or option
        // words, there is nothing to build the parent-plus-option wording from.
        if (localiser is null || pick.ParentName.Length == 0 || pick.OptionWords.Count == 0)
            return pick.Name;
        return localiser.Text(SalesEntryStringKeys.SearchVariantRow, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["parent"] = pick.ParentName,
            ["option"] = string.Join(localiser.Text(SalesEntryStringKeys.VariantSeparator), pick.OptionWords),
        });
    }

    /// <summary>The title of a variant shown under its family: its option words alone.</summary>
    public string OptionTitle(ProductPick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        // Falls back to the full title when there are no option words, so a row set under a family
        // never shows an empty title.
        if (localiser is null || pick.OptionWords.Count == 0)
            return Title(pick);
        return string.Join(localiser.Text(SalesEntryStringKeys.VariantSeparator), pick.OptionWords);
    }

    public string Detail(ProductPick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        var parts = new List<string>();
        if (pick.Code.Length > 0)
            parts.Add(pick.Code);
        if (unitName is not null && pick.UnitCode.Length > 0)
            parts.Add(unitName(pick.UnitCode));
        // Stock is only shown when both a localiser and a formatter are present. A null OnHand
        // leaves the quantity out, which differs from a zero on hand.
        if (localiser is not null && formatter is not null && pick.OnHand is { } onHand)
        {
            parts.Add(localiser.Text(ProductPickerStringKeys.OnHand, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["quantity"] = formatter.Quantity(onHand),
            }));
        }
        if (localiser is not null && pick.Condition is { } condition)
        {
            // Only Low and OutOfStock add a warning. Any other condition adds nothing to the
            // detail line.
            if (condition == StockCondition.LowStock)
                parts.Add(localiser.Text(SalesEntryStringKeys.ResultLowStock));
            else if (condition == StockCondition.OutOfStock)
                parts.Add(localiser.Text(SalesEntryStringKeys.ResultOutOfStock));
        }
        // The note is asked for on every pick. A null or empty result is dropped, so it never
        // leaves a stray separator.
        var noteText = note?.Invoke(pick);
        if (!string.IsNullOrEmpty(noteText))
            parts.Add(noteText);
        // Empty parts were never added, so the separator only ever sits between real facts. A pick
        // with no facts gives an empty detail, and HasDetail is then false.
        return string.Join(DetailSeparator, parts);
    }

    /// <summary>What committing a family row adds; empty for a row with no variants list.</summary>
    public string Adds(ProductPick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);
        if (localiser is null || pick.Variants is not { } variants)
            return string.Empty;
        // An empty variants list still says it adds nothing, which differs from a null list. Null
        // means the row is not a family and yields an empty string, so no Adds line shows.
        if (variants.Count == 0)
            return localiser.Text(ProductPickerStringKeys.AddsNone);
        // When a question will follow the tap, the row only promises a choice among the variants.
        // The names are not spelled out, because the cashier picks one later.
        if (asksWhichVariant)
            return ChoosesText(variants.Count);

        var optionSeparator = localiser.Text(SalesEntryStringKeys.VariantSeparator);
        var names = variants
            .Select(variant => variant.OptionWords.Count > 0
                ? string.Join(optionSeparator, variant.OptionWords)
                : variant.Name)
            .ToArray();
        // Only the first MaxVariantNamesListed names are joined. With 11 variants, 8 names are
        // listed and the AddsMore wording counts the other 3.
        var list = string.Join(localiser.Text(ProductPickerStringKeys.AddsSeparator), names.Take(MaxVariantNamesListed));
        if (names.Length > MaxVariantNamesListed)
        {
            // The overflow wording wraps the already-joined list rather than appending to it, so
            // the localised text decides where the count sits relative to the names.
            list = localiser.Text(ProductPickerStringKeys.AddsMore, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["list"] = list,
                ["count"] = CountText(names.Length - MaxVariantNamesListed),
            });
        }
        // Pluralises on the full variant count, not on the number of names listed. Eleven variants
        // read as eleven even though only eight names show.
        return localiser.Plural(ProductPickerStringKeys.Adds, variants.Count, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = CountText(variants.Count),
            ["list"] = list,
        });
    }

    /// <summary>What committing a library family adds; empty for a standalone library item.</summary>
    public string LibraryAdds(LibraryPick item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (localiser is null || !item.IsFamily)
            return string.Empty;
        if (asksWhichVariant)
            return ChoosesText(item.Options.Count);
        return localiser.Plural(ProductPickerStringKeys.AddsCount, item.Options.Count, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = CountText(item.Options.Count),
        });
    }

    /// <summary>
    /// Only called after the localiser has been checked for null in Adds and LibraryAdds. A new
    /// caller must make the same check before calling it.
    /// </summary>
    private string ChoosesText(int count)
        => localiser!.Plural(ProductPickerStringKeys.Chooses, count, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = CountText(count),
        });

    /// <summary>
    /// Without a formatter, counts fall back to the current culture's digits, so they may differ
    /// from the formatter's style.
    /// </summary>
    private string CountText(int count)
        => formatter?.Count(count) ?? count.ToString(CultureInfo.CurrentCulture);

    /// <summary>The message row for a search that found nothing.</summary>
    public string NoMatch(string typed)
    {
        // A supplied noMatch function takes over completely, and the localised wording is not
        // consulted.
        if (noMatch is not null)
            return noMatch(typed);
        return localiser?.Text(ProductPickerStringKeys.NoMatch, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["text"] = typed,
        }) ?? string.Empty;
    }

    /// <summary>The row counting results beyond the ones listed.</summary>
    public string More(int count)
        => localiser?.Text(ProductPickerStringKeys.More, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = CountText(count),
        }) ?? string.Empty;
}

/// <summary>One row of the sale search-and-pick menu: a product, a library item, a
/// library heading, a "more" row or a create-product row.</summary>
public sealed class ProductPickRow : INotifyPropertyChanged
{
    private ProductPick pick;
    private ProductPickRowKind kind;
    private string title;
    private string detail;
    private string archivedText;
    private string addsText;
    private string markText = string.Empty;
    private string rightTop = string.Empty;
    private string rightBottom = string.Empty;
    private bool isHighlighted;
    private bool isUnderFamily;

    public ProductPickRow(ProductPick pick, ProductPickerWords words)
    {
        ArgumentNullException.ThrowIfNull(pick);
        ArgumentNullException.ThrowIfNull(words);
        this.pick = pick;
        title = string.Empty;
        detail = string.Empty;
        archivedText = string.Empty;
        addsText = string.Empty;
        // The text fields are set to empty first, and BindProduct then overwrites them. This way
        // the constructor leaves every field non-null whichever branch runs.
        BindProduct(pick, words);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The pick behind the row; <see cref="ProductPickRowKind"/> keeps a library
    /// row from being read as a real product.</summary>
    public ProductPick Pick => pick;

    public ProductPickRowKind Kind => kind;

    public bool IsHeader => kind == ProductPickRowKind.LibraryHeader;

    public bool IsLibrary => kind == ProductPickRowKind.Library;

    public bool IsMore => kind == ProductPickRowKind.LibraryMore;

    public bool IsCreate => kind == ProductPickRowKind.CreateProduct;

    public bool IsInLibrarySection => kind is ProductPickRowKind.LibraryHeader
        or ProductPickRowKind.Library
        or ProductPickRowKind.LibraryMore;

    public bool IsSelectable => kind != ProductPickRowKind.LibraryHeader;

    public string Title => title;

    public string Detail => detail;

    public bool HasDetail => detail.Length > 0;

    public string ArchivedText => archivedText;

    public bool IsArchived => archivedText.Length > 0;

    /// <summary>What committing <b>this</b> row adds, worded per row; empty where it adds
    /// nothing (a header, a message row).</summary>
    public string AddsText => addsText;

    public bool HasAdds => addsText.Length > 0;

    public string MarkText => markText;

    public string RightTop => rightTop;

    public string RightBottom => rightBottom;

    public bool HasRight => rightTop.Length > 0;

    /// <summary>Whether this row reads under its family's heading rather than on the
    /// menu's own level: a variant carrying its option words. Stored, because the rows
    /// are recycled.</summary>
    public bool IsUnderFamily => isUnderFamily;

    /// <summary>Whether the shared highlight of the pointer and the arrow keys marks this
    /// row. Not a selection.</summary>
    public bool IsHighlighted
    {
        get => isHighlighted;
        set
        {
            // Raises only on a real change, so moving the shared highlight to the same row again
            // does not re-notify the views.
            if (isHighlighted == value)
                return;
            isHighlighted = value;
            Raise(nameof(IsHighlighted));
        }
    }

    /// <summary>Repoints a recycled shell at another product (the picker pools its rows,
    /// so a re-search rebinds rather than rebuilds), raising so the views re-read every
    /// text the pick drives. Clears the under-family flag too.</summary>
    internal void Bind(ProductPick next, ProductPickerWords words)
    {
        // Sets the pick before binding. BindProduct and any later SetUnderFamily read the current
        // pick, so this order matters.
        pick = next;
        BindProduct(next, words);
        // A recycled row may have been a header, more or create row before. Every property is
        // raised so the views drop the old kind's text.
        RaiseAll();
    }

    /// <summary>Flips the under-family inset, switching the title between the option
    /// words and the full title. A no-op when nothing changed.</summary>
    internal void SetUnderFamily(bool under, ProductPickerWords words)
    {
        // The early return relies on BindProduct resetting isUnderFamily to false. After a rebind,
        // setting it to true always recomputes the title from the new pick.
        if (isUnderFamily == under)
            return;
        isUnderFamily = under;
        // Only the title depends on the inset. Detail, adds and archived text stay as they were
        // bound.
        title = under ? words.OptionTitle(pick) : words.Title(pick);
        Raise(nameof(IsUnderFamily));
        Raise(nameof(Title));
    }

    internal void BindHeader(string heading, string count)
    {
        // Every non-product bind clears all texts and flags that a previous product may have set.
        // A recycled shell would otherwise keep stale marks or adds.
        isUnderFamily = false;
        kind = ProductPickRowKind.LibraryHeader;
        title = heading;
        detail = count;
        archivedText = string.Empty;
        addsText = string.Empty;
        markText = string.Empty;
        rightTop = string.Empty;
        rightBottom = string.Empty;
        RaiseAll();
    }

    internal void BindMore(string text)
    {
        isUnderFamily = false;
        kind = ProductPickRowKind.LibraryMore;
        title = text;
        detail = string.Empty;
        archivedText = string.Empty;
        addsText = string.Empty;
        markText = string.Empty;
        rightTop = string.Empty;
        rightBottom = string.Empty;
        RaiseAll();
    }

    internal void BindCreate(string heading, string hint)
    {
        isUnderFamily = false;
        kind = ProductPickRowKind.CreateProduct;
        title = heading;
        detail = hint;
        archivedText = string.Empty;
        addsText = string.Empty;
        markText = string.Empty;
        rightTop = string.Empty;
        rightBottom = string.Empty;
        RaiseAll();
    }

    private void BindProduct(ProductPick next, ProductPickerWords words)
    {
        isUnderFamily = false;
        // A pick that carries a library item becomes a library row, and its wording comes from the
        // item. Kind then stops it being treated as a real product.
        if (next.Library is { } library)
        {
            kind = ProductPickRowKind.Library;
            title = library.Name;
            detail = library.Detail;
            // Library rows never show the archived flag, because only products carry it here.
            archivedText = string.Empty;
            addsText = words.LibraryAdds(library);
            markText = library.MarkText;
            rightTop = library.RightTop;
            rightBottom = library.RightBottom;
        }
        else
        {
            kind = ProductPickRowKind.Product;
            title = words.Title(next);
            detail = words.Detail(next);
            // The archived wording comes through Text, which gives an empty string without a
            // localiser. IsArchived then reads false even for an archived pick.
            archivedText = next.IsArchived ? words.Text(ProductPickerStringKeys.Archived) : string.Empty;
            addsText = words.Adds(next);
            markText = string.Empty;
            rightTop = string.Empty;
            rightBottom = string.Empty;
        }
    }

    private void RaiseAll()
    {
        // This list must name every bindable property, including the derived Has* and Is* flags. A
        // property left out would keep its old value in a recycled row.
        Raise(nameof(AddsText));
        Raise(nameof(HasAdds));
        Raise(nameof(Pick));
        Raise(nameof(Kind));
        Raise(nameof(IsHeader));
        Raise(nameof(IsLibrary));
        Raise(nameof(IsMore));
        Raise(nameof(IsCreate));
        Raise(nameof(IsInLibrarySection));
        Raise(nameof(IsSelectable));
        Raise(nameof(IsUnderFamily));
        Raise(nameof(Title));
        Raise(nameof(Detail));
        Raise(nameof(HasDetail));
        Raise(nameof(ArchivedText));
        Raise(nameof(IsArchived));
        Raise(nameof(MarkText));
        Raise(nameof(RightTop));
        Raise(nameof(RightBottom));
        Raise(nameof(HasRight));
    }

    private void Raise(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
