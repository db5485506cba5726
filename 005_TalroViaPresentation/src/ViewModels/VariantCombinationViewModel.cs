using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One combination the Variants tab will create, shown as a table row, with
/// its per-variant prices, barcode, stock and levels, and the switch the
/// clerk may turn off.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class VariantCombinationViewModel : LocalisedViewModel
{
    private readonly Action changed;
    private bool isExcluded;

    public VariantCombinationViewModel(
        IReadOnlyList<VariantCoordinate> coordinates,
        string description,
        Action changed)
        : this(coordinates, description, string.Empty, string.Empty, string.Empty, changed)
    {
    }

    private string price = string.Empty;
    private string cost = string.Empty;
    private string minPrice = string.Empty;
    private string barcodeText = string.Empty;
    private string stockText = string.Empty;

    // The level cells start from the domain's defaults.
    private string minimum =
        TalroVia.Application.Catalog.VariantLevelDefaults.MinimumText;
    private string reorderPoint =
        TalroVia.Application.Catalog.VariantLevelDefaults.ReorderPointText;
    private string reorderQuantity =
        TalroVia.Application.Catalog.VariantLevelDefaults.ReorderQuantityText;

    public VariantCombinationViewModel(
        IReadOnlyList<VariantCoordinate> coordinates,
        string description,
        string key,
        string name,
        string sku,
        Action changed)
    {
        ArgumentNullException.ThrowIfNull(coordinates);
        ArgumentNullException.ThrowIfNull(changed);

        Coordinates = coordinates;
        Description = description ?? string.Empty;
        Key = key ?? string.Empty;
        Name = string.IsNullOrEmpty(name) ? Description : name;
        Sku = sku ?? string.Empty;

        this.changed = changed;

        Resolve();
    }

    public IReadOnlyList<VariantCoordinate> Coordinates { get; }

    /// <summary>The chips, "Large / Red" — the fallback for the row's name.</summary>
    public string Description { get; }

    public string Key { get; }

    public string Name { get; private set; }

    public string Sku { get; private set; }

    public bool HasSku => Sku.Length > 0;

    /// <summary>
    /// The row's price, defaulted from the product's price until the clerk
    /// edits it — the value saved for the variant.
    /// </summary>
    public string Price
    {
        get => price;
        set
        {
            var text = value ?? string.Empty;
            if (string.Equals(price, text, StringComparison.Ordinal))
            {
                return;
            }

            // A rewrite that keeps the same figure, such as "5" to "5.00" if NumberKey maps both
            // to one key, updates the text but neither marks the price typed nor regenerates. With
            // no NumberKey every text change counts as a new figure.
            var sameFigure = SameFigure(price, text);

            price = text;

            if (!sameFigure)
            {
                // Once typed, the price is never again overwritten by Update from the product's
                // price.
                priceTyped = true;
            }

            Notify(nameof(Price));

            if (!sameFigure)
            {
                changed();
            }
        }
    }

    /// <summary>
    /// How the setters decide a rewrite means the same number. When null,
    /// text stays the whole truth.
    /// </summary>
    internal Func<string, string>? NumberKey { get; set; }

    /// <summary>
    /// False whenever NumberKey is null, so without it each distinct text is treated as a different
    /// number.
    /// </summary>
    private bool SameFigure(string left, string right)
        => NumberKey is { } numberKey
           && string.Equals(
               numberKey(left ?? string.Empty),
               numberKey(right ?? string.Empty),
               StringComparison.Ordinal);

    public string Cost
    {
        get => cost;
        set
        {
            var text = value ?? string.Empty;
            if (string.Equals(cost, text, StringComparison.Ordinal))
            {
                return;
            }

            // Same rule as Price: only a change of figure marks the cost typed and calls changed.
            var sameFigure = SameFigure(cost, text);

            cost = text;

            if (!sameFigure)
            {
                costTyped = true;
            }

            Notify(nameof(Cost));

            if (!sameFigure)
            {
                changed();
            }
        }
    }

    /// <summary>
    /// The row's minimum price, defaulted like <see cref="Price"/> from the
    /// product's minimum selling price until the clerk edits it.
    /// </summary>
    public string MinPrice
    {
        get => minPrice;
        set
        {
            var text = value ?? string.Empty;
            if (string.Equals(minPrice, text, StringComparison.Ordinal))
            {
                return;
            }

            // Same rule as Price: only a change of figure marks the minimum price typed and calls
            // changed.
            var sameFigure = SameFigure(minPrice, text);

            minPrice = text;

            if (!sameFigure)
            {
                minPriceTyped = true;
            }

            Notify(nameof(MinPrice));

            if (!sameFigure)
            {
                changed();
            }
        }
    }

    /// <summary>Whether the clerk has edited this row's minimum price.</summary>
    public bool MinPriceTyped => minPriceTyped;

    /// <summary>Whether the clerk has edited this row's price.</summary>
    public bool PriceTyped => priceTyped;

    /// <summary>Whether the clerk has edited this row's cost.</summary>
    public bool CostTyped => costTyped;
    private bool priceTyped;
    private bool costTyped;
    private bool minPriceTyped;
    private bool willIssueBarcode;

    /// <summary>
    /// Whether saving will give this variant a barcode — read from the plan,
    /// not from whether the text box is filled.
    /// </summary>
    public bool WillIssueBarcode => willIssueBarcode;

    public string BarcodeText
    {
        get => barcodeText;
        set
        {
            var text = value ?? string.Empty;
            if (string.Equals(barcodeText, text, StringComparison.Ordinal))
            {
                return;
            }

            // Unlike the prices, any text change calls changed; whether saving issues a barcode is
            // set only by SetBarcodePlan.
            barcodeText = text;

            Notify(nameof(BarcodeText));
            Notify(nameof(BarcodePlaceholder));

            changed();
        }
    }

    /// <summary>
    /// The barcode box's prompt, taken from the plan; empty until the tab
    /// hands over its words.
    /// </summary>
    public string BarcodePlaceholder
        => Words is null
            ? string.Empty
            : willIssueBarcode ? Words.BarcodeOnSave : Words.BarcodeType;

    /// <summary>
    /// Records whether saving will issue this row a barcode. A plan that
    /// changed nothing stays silent.
    /// </summary>
    public void SetBarcodePlan(bool willIssue)
    {
        // An unchanged plan returns early, so reapplying the same plan raises no notifications.
        if (willIssueBarcode == willIssue)
        {
            return;
        }

        willIssueBarcode = willIssue;

        Notify(nameof(WillIssueBarcode));
        Notify(nameof(BarcodePlaceholder));
    }

    /// <summary>
    /// Refreshes the row from the product without calling changed, so the tab can call it while
    /// regenerating without looping back into itself.
    /// </summary>
    public void Update(
        string name,
        string sku,
        string price,
        string cost,
        bool showsCost,
        bool showsLevels,
        VariantTabWords words,
        string minPrice = "")
    {
        if (!ReferenceEquals(Words, words))
        {
            Words = words;
            Notify(nameof(Words));
            Notify(nameof(BarcodePlaceholder));
        }

        if (ShowsCost != showsCost)
        {
            ShowsCost = showsCost;
            Notify(nameof(ShowsCost));
        }

        if (ShowsLevels != showsLevels)
        {
            ShowsLevels = showsLevels;
            Notify(nameof(ShowsLevels));
        }

        // An empty name falls back to the chips, as in the constructor, so a row always shows a
        // name.
        var rowName = string.IsNullOrEmpty(name) ? Description : name;
        if (!string.Equals(Name, rowName, StringComparison.Ordinal))
        {
            Name = rowName;
            Notify(nameof(Name));
        }

        if (!string.Equals(Sku, sku, StringComparison.Ordinal))
        {
            Sku = sku;

            Notify(nameof(Sku));
            Notify(nameof(HasSku));
        }

        // Product defaults only reach cells the clerk has not typed; edited cells keep the clerk's
        // text. Direct field writes also leave the typed flags unset.
        if (!priceTyped && !string.Equals(this.price, price, StringComparison.Ordinal))
        {
            this.price = price;
            Notify(nameof(Price));
        }

        if (!costTyped && !string.Equals(this.cost, cost, StringComparison.Ordinal))
        {
            this.cost = cost;
            Notify(nameof(Cost));
        }

        // minPrice defaults to empty, so a caller that omits it blanks an untyped minimum price
        // cell.
        if (!minPriceTyped && !string.Equals(this.minPrice, minPrice, StringComparison.Ordinal))
        {
            this.minPrice = minPrice;
            Notify(nameof(MinPrice));
        }
    }

    public VariantTabWords? Words { get; private set; }

    public bool ShowsCost { get; private set; }

    /// <summary>Whether the inventory-level cells are shown.</summary>
    public bool ShowsLevels { get; private set; }

    /// <summary>
    /// A variant is included unless the clerk toggles it off.
    /// </summary>
    public bool IsExcluded
    {
        get => isExcluded;
        set
        {
            if (isExcluded == value)
            {
                return;
            }

            isExcluded = value;
            Notify(nameof(IsExcluded));
            Notify(nameof(IsIncluded));
            changed();
        }
    }

    public bool IsIncluded => !isExcluded;

    /// <summary>Opening on-hand quantity.</summary>
    public string StockText
    {
        get => stockText;
        set => SetCell(ref stockText, value, nameof(StockText));
    }

    /// <summary>Whether the Stock column is shown.</summary>
    public bool ShowsStock { get; private set; }

    public void SetShowsStock(bool shows)
    {
        if (ShowsStock == shows)
        {
            return;
        }

        ShowsStock = shows;
        Notify(nameof(ShowsStock));
    }

    /// <summary>The low-stock floor.</summary>
    public string Minimum
    {
        get => minimum;
        set => SetCell(ref minimum, value, nameof(Minimum));
    }


    /// <summary>The stock level at which to reorder.</summary>
    public string ReorderPoint
    {
        get => reorderPoint;
        set => SetCell(ref reorderPoint, value, nameof(ReorderPoint));
    }

    /// <summary>The quantity to reorder.</summary>
    public string ReorderQuantity
    {
        get => reorderQuantity;
        set => SetCell(ref reorderQuantity, value, nameof(ReorderQuantity));
    }

    /// <summary>
    /// Stock and level cells have no typed flag or number key: any text change, even to the same
    /// figure, calls changed.
    /// </summary>
    private void SetCell(ref string field, string value, string name)
    {
        var text = value ?? string.Empty;
        if (string.Equals(field, text, StringComparison.Ordinal))
        {
            return;
        }

        field = text;
        Notify(name);
        changed();
    }

    protected override void Resolve()
    {
    }
}
