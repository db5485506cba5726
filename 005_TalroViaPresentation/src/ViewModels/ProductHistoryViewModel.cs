/*
 * Shows one product's sales figures for the last few weeks and a single list of its stock
 * movements and price changes. LoadAsync starts both reads at once as the current actor and keeps
 * their results in read and moved, then refreshes. Resolve turns that state into labels, tiles,
 * chip names, the footnote and the list entries, and ShowRows filters and sorts those entries into
 * Rows. The version counter makes a late answer from an earlier load be ignored. OpenDocument uses
 * the stored source type and id of a row to route through the stock page links.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The product form's History tab: how the product has sold over the last weeks, and every stock
/// movement and price change, newest first, narrowed by one chip.
/// </summary>
public sealed class ProductHistoryViewModel : LocalisedViewModel
{
    /// <summary>How many movements one read brings back.</summary>
    private const int MovementPage = 100;

    /// <summary>How many whole weeks before this one the performance tiles count.</summary>
    private const int PerformanceWeeks = 4;

    private readonly ViewProductHistoryOperation history;
    private readonly ViewProductMovementsOperation movements;
    private readonly Func<UserActor?> actor;
    private readonly Func<DateOnly> today;
    private readonly Func<DayOfWeek> weekStart;
    private readonly StockPageLinks links;
    /// <summary>
    /// Every line built from the last read, tagged with the chip it belongs under; changing the
    /// chip or the order re-filters this list instead of reading again.
    /// </summary>
    private readonly List<(ProductHistoryRowViewModel Row, ProductHistoryFilter Kind)> entries = [];
    /// <summary>
    /// Null before any load, when there is no actor, or when the history read was not executed.
    /// </summary>
    private ProductHistory? read;
    private ProductMovementsView? moved;
    private Guid productUid;
    /// <summary>
    /// Raised by each LoadAsync call, so a load can tell whether a newer one started while it was
    /// awaiting.
    /// </summary>
    private int version;
    /// <summary>
    /// False by default, so lines start newest first.
    /// </summary>
    private bool oldestFirst;
    private ProductHistoryFilter filter;

    public ProductHistoryViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ViewProductHistoryOperation history,
        ViewProductMovementsOperation movements,
        Func<UserActor?> actor,
        Func<DateOnly> today,
        Func<DayOfWeek> weekStart,
        StockPageLinks links)
    {
        Localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        Formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.history = history ?? throw new ArgumentNullException(nameof(history));
        this.movements = movements ?? throw new ArgumentNullException(nameof(movements));
        this.actor = actor ?? throw new ArgumentNullException(nameof(actor));
        this.today = today ?? throw new ArgumentNullException(nameof(today));
        this.weekStart = weekStart ?? throw new ArgumentNullException(nameof(weekStart));
        this.links = links ?? throw new ArgumentNullException(nameof(links));
        // Runs before any load, so with read and moved both null the tiles hold the "none" text
        // and the entry list is empty.
        Resolve();
    }

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    /// <summary>The lines the chip lets through, in the chosen order.</summary>
    public ObservableCollection<ProductHistoryRowViewModel> Rows { get; } = [];

    public bool HasRows => Rows.Count > 0;

    /// <summary>Which lines show.</summary>
    public ProductHistoryFilter Filter
    {
        get => filter;
        set
        {
            // Picking the chip that is already chosen neither rebuilds Rows nor raises a change
            // notification.
            if (filter == value) return;
            filter = value;
            // Only re-filters the entries already built; nothing is read again.
            ShowRows();
            Notify(nameof(Filter));
        }
    }

    public string PerformanceTitle { get; private set; } = string.Empty;
    public string UnitsSoldLabel { get; private set; } = string.Empty;
    public string UnitsSold { get; private set; } = string.Empty;
    public string RevenueLabel { get; private set; } = string.Empty;
    public string Revenue { get; private set; } = string.Empty;
    public string ProfitLabel { get; private set; } = string.Empty;
    public string Profit { get; private set; } = string.Empty;
    public string ProfitDetail { get; private set; } = string.Empty;
    public string LastSoldLabel { get; private set; } = string.Empty;
    public string LastSold { get; private set; } = string.Empty;
    public string LastEdited { get; private set; } = string.Empty;
    public string ChipsName { get; private set; } = string.Empty;
    public IReadOnlyList<(ProductHistoryFilter Filter, string Name)> Chips { get; private set; } = [];
    public string ColumnWhen { get; private set; } = string.Empty;
    public string ColumnWhat { get; private set; } = string.Empty;
    public string ColumnDocument { get; private set; } = string.Empty;
    public string ColumnStock { get; private set; } = string.Empty;
    public string ColumnBy { get; private set; } = string.Empty;
    public string ColumnDetail { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;
    public string Footnote { get; private set; } = string.Empty;

    /// <summary>Why the history could not be read, or empty.</summary>
    public string Refusal { get; private set; } = string.Empty;

    public bool HasRefusal => Refusal.Length > 0;

    /// <summary>Reads one product's performance, movements and price changes; an older read that answers late is dropped.</summary>
    public async Task LoadAsync(Guid product, CancellationToken cancellationToken = default)
    {
        productUid = product;
        // The captured number is compared again after the awaits; any later call increments it and
        // so makes this call's results stale.
        var mine = ++version;
        // Without an actor nothing is read: both results are cleared and the history refusal text
        // is shown.
        if (actor() is not { } who)
        {
            read = null;
            moved = null;
            Refusal = Localiser.Text(ProductsPageStringKeys.HistoryRefused);
            Refresh();
            return;
        }

        var day = today();
        // Counts back from the start of this week: with weeks starting Monday and today a
        // Wednesday, StartOfWeek gives Monday, and 28 days before that starts the range, so it
        // covers four whole weeks plus the days of this week so far.
        var from = StartOfWeek(day).AddDays(-7 * PerformanceWeeks);
        // Both reads are started before either is awaited, so they run at the same time; movements
        // cover the past year, with at most MovementPage rows.
        var historyTask = history.InvokeAsync(who, new ProductHistoryRequest(product, from, day), cancellationToken);
        var movementsTask = movements.InvokeAsync(who, new ProductMovementsRequest
        {
            ProductUid = product,
            From = day.AddYears(-1),
            To = day,
            PageSize = MovementPage,
        }, cancellationToken);
        // Resumes on the captured context, because the properties set below are bound to the view.
        var historyOutcome = await historyTask.ConfigureAwait(true);
        var movementsOutcome = await movementsTask.ConfigureAwait(true);
        // A newer load has started, so these results are dropped and the newer ones are kept.
        if (mine != version)
        {
            return;
        }

        // Any verdict other than Executed is treated as no result.
        read = historyOutcome.Verdict == GuardVerdict.Executed ? historyOutcome.Result : null;
        moved = movementsOutcome.Verdict == GuardVerdict.Executed ? movementsOutcome.Result : null;
        // The history refusal wins even when movements were read; when only movements are refused
        // the no-movements-permission text shows; when both were read there is no refusal.
        Refusal = read is null
            ? Localiser.Text(ProductsPageStringKeys.HistoryRefused)
            : moved is null ? Localiser.Text(ProductsPageStringKeys.HistoryNoMovementsPermission) : string.Empty;
        Refresh();
    }

    /// <summary>Orders the lines by when they happened: newest first, or oldest first when reversed.</summary>
    public void SortByWhen(bool reverse)
    {
        // Passing true sets oldestFirst to false and gives newest first; passing false gives
        // oldest first. The footnote and the row order are both rebuilt.
        oldestFirst = !reverse;
        Refresh();
    }

    /// <summary>Opens the document a line came from, where there is a page for it.</summary>
    public bool OpenDocument(ProductHistoryRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // CanOpenDocument comes from BuildEntries; price-change lines are always built with it
        // false.
        if (!row.CanOpenDocument)
        {
            return false;
        }

        // A sale return opens its sale page; any other source type, such as a purchase receipt,
        // opens nothing and returns false.
        return row.SourceType switch
        {
            StockSourceType.Sale or StockSourceType.SaleReturn => links.OpenSale(row.SourceUid),
            StockSourceType.Adjustment => links.Route(StockIntent.Adjustment(row.SourceUid)),
            StockSourceType.Transfer => links.Route(StockIntent.Transfer(row.SourceUid)),
            StockSourceType.Count => links.Route(StockIntent.Count(row.SourceUid)),
            _ => false,
        };
    }

    protected override void Resolve()
    {
        PerformanceTitle = Localiser.Text(ProductsPageStringKeys.HistoryPerformance);
        UnitsSoldLabel = Localiser.Text(ProductsPageStringKeys.TileUnitsSold);
        RevenueLabel = Localiser.Text(ProductsPageStringKeys.TileRevenue);
        ProfitLabel = Localiser.Text(ProductsPageStringKeys.TileProfit);
        LastSoldLabel = Localiser.Text(ProductsPageStringKeys.TileLastSold);
        ChipsName = Localiser.Text(ProductsPageStringKeys.HistoryChipsName);
        // Rebuilt on every Resolve; the last chip reads "price" only when a history was read and
        // ShowsCost is false. With no read it reads "price and cost".
        Chips =
        [
            (ProductHistoryFilter.All, Localiser.Text(ProductsPageStringKeys.HistoryChipAll)),
            (ProductHistoryFilter.Sales, Localiser.Text(ProductsPageStringKeys.HistoryChipSales)),
            (ProductHistoryFilter.Purchases, Localiser.Text(ProductsPageStringKeys.HistoryChipPurchases)),
            (ProductHistoryFilter.Returns, Localiser.Text(ProductsPageStringKeys.HistoryChipReturns)),
            (ProductHistoryFilter.Adjustments, Localiser.Text(ProductsPageStringKeys.HistoryChipAdjustments)),
            (ProductHistoryFilter.PriceAndCost, Localiser.Text(read?.ShowsCost == false
                ? ProductsPageStringKeys.HistoryChipPrice
                : ProductsPageStringKeys.HistoryChipPriceAndCost)),
        ];
        ColumnWhen = Localiser.Text(ProductsPageStringKeys.HistoryColumnWhen);
        ColumnWhat = Localiser.Text(ProductsPageStringKeys.HistoryColumnWhat);
        ColumnDocument = Localiser.Text(ProductsPageStringKeys.HistoryColumnDocument);
        ColumnStock = Localiser.Text(ProductsPageStringKeys.HistoryColumnStock);
        ColumnBy = Localiser.Text(ProductsPageStringKeys.HistoryColumnBy);
        ColumnDetail = Localiser.Text(ProductsPageStringKeys.HistoryColumnDetail);
        EmptyText = Localiser.Text(ProductsPageStringKeys.HistoryEmpty);
        // When the page holds fewer rows than exist (for example 250 in total and 100 returned),
        // the footnote says 150 more; otherwise it states the current order.
        Footnote = moved is { } page && page.TotalRows > page.Rows.Count
            ? Localiser.Text(ProductsPageStringKeys.HistoryMore, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = Formatter.Count(page.TotalRows - page.Rows.Count),
            })
            : Localiser.Text(oldestFirst ? ProductsPageStringKeys.HistoryFootnoteOldest : ProductsPageStringKeys.HistoryFootnote);
        // The order matters: ShowRows reads the entries that BuildEntries has just rebuilt.
        ResolvePerformance();
        BuildEntries();
        ShowRows();
    }

    private void ResolvePerformance()
    {
        var none = Localiser.Text(ProductsPageStringKeys.HistoryNone);
        // With no history or no performance, every tile, including last edited, shows the same
        // "none" text.
        if (read?.Performance is not { } performance)
        {
            UnitsSold = Revenue = Profit = ProfitDetail = LastSold = LastEdited = none;
            return;
        }

        // Units sold is shown with three decimals, so fractional quantities are shown too.
        UnitsSold = Formatter.Number(performance.UnitsSold, 3);
        Revenue = Formatter.Amount(performance.Revenue);
        // Missing cost permission takes precedence over a missing profit figure.
        Profit = !read.ShowsCost ? Localiser.Text(ProductsPageStringKeys.TileProfitNoPermission)
            : performance.Profit is { } profit ? Formatter.Amount(profit)
            : Localiser.Text(ProductsPageStringKeys.TileProfitNone);
        // The margin line appears only with cost permission and a margin, shown to one decimal.
        ProfitDetail = read.ShowsCost && performance.Margin is { } margin
            ? Localiser.Text(ProductsPageStringKeys.TileProfitMargin, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["percent"] = Formatter.Number(margin, 1),
            })
            : string.Empty;
        LastSold = performance.LastSold is { } at ? Formatter.DateOf(at) : Localiser.Text(ProductsPageStringKeys.TileLastSoldNever);
        // Empty when the history has no last edit.
        LastEdited = read.LastEdited is { } edited
            ? Localiser.Text(ProductsPageStringKeys.LastEdited, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["when"] = Formatter.DateAndTime(edited.At),
                ["by"] = edited.UserName,
            })
            : string.Empty;
    }

    /// <summary>One line per movement and per price change, each with the chip it belongs under.</summary>
    private void BuildEntries()
    {
        // Cleared first, so a repeated Resolve does not duplicate lines.
        entries.Clear();
        foreach (var row in moved?.Rows ?? [])
        {
            // The sign follows the scaled quantity change; zero gives the Zero sign.
            var sign = row.Change.ScaledUnits switch { > 0 => QuantitySign.Increase, < 0 => QuantitySign.Decrease, _ => QuantitySign.Zero };
            // A line opens only with a non-empty source id; adjustments also need the adjustments
            // page to be reachable, and other unlisted source types never open.
            var opens = row.SourceUid != Guid.Empty && row.SourceType switch
            {
                StockSourceType.Sale or StockSourceType.SaleReturn => true,
                StockSourceType.Adjustment => links.CanReach(NavigationDestination.StockAdjustments),
                StockSourceType.Transfer or StockSourceType.Count => true,
                _ => false,
            };
            // Decreases use the Warn tone. The reason text uses a key from ReasonKey, which lowers
            // the enum name and puts a dash before each later capital, so a value named StockCount
            // would give inventory.reason.stock-count.
            entries.Add((new ProductHistoryRowViewModel(
                Formatter.DateAndTime(row.OccurredAt),
                Localiser.Text(ResourceKey.For(ReasonKey(row.Reason))),
                sign == QuantitySign.Decrease ? StatusTone.Warn : StatusTone.Neutral,
                DocumentNumberText.Isolate(row.DocumentNumber),
                opens,
                Formatter.Quantity(row.Change),
                sign,
                row.UserName,
                row.Note,
                row.SourceType,
                row.SourceUid,
                row.OccurredAt), KindOf(row.SourceType)));
        }

        // Price changes have no document, quantity or source id, so they cannot be opened, and
        // they always fall under the PriceAndCost chip.
        foreach (var change in read?.PriceChanges ?? [])
        {
            var what = Localiser.Text(change.Field switch
            {
                ProductPriceField.Cost => ProductsPageStringKeys.HistoryKindCost,
                ProductPriceField.Minimum => ProductsPageStringKeys.HistoryKindMinimum,
                ProductPriceField.Mrp => ProductsPageStringKeys.HistoryKindMrp,
                _ => ProductsPageStringKeys.HistoryKindPrice,
            });
            // A missing before or after amount shows the "none" text in the change detail.
            var none = Localiser.Text(ProductsPageStringKeys.HistoryNone);
            entries.Add((new ProductHistoryRowViewModel(
                Formatter.DateAndTime(change.At),
                what,
                StatusTone.Info,
                string.Empty,
                false,
                string.Empty,
                QuantitySign.Zero,
                change.UserName,
                Localiser.Text(ProductsPageStringKeys.HistoryPriceChange, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["before"] = change.Before is { } before ? Formatter.Amount(before) : none,
                    ["after"] = change.After is { } after ? Formatter.Amount(after) : none,
                }),
                default,
                Guid.Empty,
                change.At), ProductHistoryFilter.PriceAndCost));
        }
    }

    private void ShowRows()
    {
        // The Returns chip also lets through purchase returns, although KindOf files them under
        // Purchases, so a purchase return shows under both chips.
        var shown = entries
            .Where(entry => filter == ProductHistoryFilter.All || entry.Kind == filter
                || (filter == ProductHistoryFilter.Returns && entry.Row.SourceType is StockSourceType.SaleReturn or StockSourceType.PurchaseReturn))
            .Select(entry => entry.Row);
        // OrderBy and OrderByDescending are stable, so lines at the same moment keep their build
        // order, movements before price changes.
        shown = oldestFirst ? shown.OrderBy(row => row.At) : shown.OrderByDescending(row => row.At);
        Rows.Clear();
        foreach (var row in shown)
        {
            Rows.Add(row);
        }

        // Changes to Rows do not notify HasRows by themselves, so it is raised here after every
        // refill.
        Notify(nameof(HasRows));
    }

    /// <summary>
    /// Transfers, counts and any other source type not listed fall under the Adjustments chip.
    /// </summary>
    private static ProductHistoryFilter KindOf(StockSourceType source) => source switch
    {
        StockSourceType.Sale => ProductHistoryFilter.Sales,
        StockSourceType.PurchaseReceipt or StockSourceType.PurchaseReturn => ProductHistoryFilter.Purchases,
        StockSourceType.SaleReturn => ProductHistoryFilter.Returns,
        _ => ProductHistoryFilter.Adjustments,
    };

    /// <summary>The words for a movement's reason, under the inventory reason ids.</summary>
    private static string ReasonKey(MovementReason reason)
        => "inventory.reason." + string.Concat(reason.ToString().Select((character, index) =>
            char.IsUpper(character) && index > 0 ? "-" + char.ToLowerInvariant(character) : char.ToLowerInvariant(character).ToString()));

    private DateOnly StartOfWeek(DateOnly day)
    {
        // Adding 7 keeps the difference non-negative before the modulo: with Sunday (0) and weeks
        // starting Monday (1), (0 − 1 + 7) % 7 is 6, so six days back gives the Monday.
        var back = ((int)day.DayOfWeek - (int)weekStart() + 7) % 7;
        return day.AddDays(-back);
    }
}
