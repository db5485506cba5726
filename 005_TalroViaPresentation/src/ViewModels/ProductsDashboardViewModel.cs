/*
 * Runs the Products dashboard screen by reading dashboard figures for the range chosen in a
 * duration picker and turning them into localised texts, tones and row collections for the view.
 * The constructor builds the picker, subscribes to its Applied event and resolves the word table.
 * Loads come from that event, from page lifecycle hooks and from workspace changes. Each load runs
 * the query off the calling thread, and a shared generation counter plus a cancellation source
 * make sure only the newest read may write state. A successful result is kept in last,
 * lastCoverage and applied, and then painted. Resolve rebuilds the words and repaints, and Dispose
 * stops any read and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The Products dashboard.</summary>
public sealed partial class ProductsDashboardViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable
{
    /// <summary>
    /// Stripped from each resource key to form the keys of Words, and put back in front of short
    /// keys by Text; a key whose text is products.dashboard.failed is stored under failed.
    /// </summary>
    private const string Prefix = "products.dashboard.";

    private readonly ProductsDashboardQuery query;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Func<UserActor?> actor;
    private readonly Func<DateOnly?> earliest;
    private readonly Func<DateOnly> today;
    private readonly Func<DayOfWeek> firstDayOfWeek;
    private readonly Func<DateTimeOffset> now;
    private readonly ProductsDashboardLinks links;
    /// <summary>
    /// Token source of the read in flight, linked to the caller's token and replaced by each new
    /// read.
    /// </summary>
    private CancellationTokenSource? reading;
    /// <summary>
    /// Each read captures a fresh value from this counter; later reads, CancelRead and Dispose
    /// raise it, so an older read that completes finds a mismatch and writes nothing.
    /// </summary>
    private int generation;
    private bool disposed;
    /// <summary>
    /// Latest successful result; null before the first load and after a refusal, and most Shows
    /// properties derive from it.
    /// </summary>
    private ProductsDashboardResult? last;
    /// <summary>
    /// Coverage clock read along with last; null when the read was not executed.
    /// </summary>
    private DashboardCoverage? lastCoverage;
    /// <summary>
    /// Selection that produced last, so the sold label names the range that was actually painted,
    /// not one a pending read is fetching.
    /// </summary>
    private DurationSelection applied;

    public ProductsDashboardViewModel(ProductsDashboardQuery query, ILocaliser localiser,
        IValueFormatter formatter, Func<UserActor?> actor, Func<DateOnly?> earliest,
        Func<DateOnly> today, Func<DayOfWeek> firstDayOfWeek, Func<DateTimeOffset> now,
        ProductsDashboardLinks links, PageKeys? keys = null)
    {
        this.query = query;
        this.localiser = localiser;
        this.formatter = formatter;
        this.actor = actor;
        this.earliest = earliest;
        this.today = today;
        this.firstDayOfWeek = firstDayOfWeek;
        this.now = now;
        this.links = links;
        // The view answers the refresh chord, so the page declares it unless given its own keys.
        PageKeys = keys ?? new PageKeys(localiser, "products-dashboard", SalesCommand.PageRefresh);
        Leaders = [];
        Attention = [];
        // The earliest date is read once here, so the picker keeps that bound for its lifetime;
        // Last30Days is the initial preset.
        Duration = new DurationPickerViewModel(localiser, formatter, today, firstDayOfWeek, earliest(),
            [ReportPreset.ThisWeek, ReportPreset.ThisMonth, ReportPreset.PreviousMonth, ReportPreset.Last30Days, ReportPreset.ThisYear],
            ReportPreset.Last30Days, null, null, null);
        // Removed again in Dispose so the picker does not keep calling into a disposed dashboard.
        Duration.Applied += OnDurationApplied;
        // Fills Words before anything is painted; last is still null here, so Resolve does not
        // repaint.
        Resolve();
    }

    public PageKeys PageKeys { get; }

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public DurationPickerViewModel Duration { get; }

    /// <summary>Money placement of the active locale, for surfaces that mark the amount themselves.</summary>
    public MoneyAffix Mark => MoneyAffix.From(formatter);

    public string ActiveText { get; private set; } = string.Empty;
    public StatTone ActiveTone { get; private set; }
    public string ActiveName { get; private set; } = string.Empty;

    /// <summary>False when the result carries no sales figures.</summary>
    public bool ShowsSold { get => last?.Sales is not null; }
    public string SoldLabel { get; private set; } = string.Empty;
    public string SoldText { get; private set; } = string.Empty;
    public StatTone SoldTone { get; private set; }
    public string SoldName { get; private set; } = string.Empty;
    public bool CanOpenRanking => links.OpenRanking is not null
        && links.CanOpen(NavigationDestination.ReportsSales);

    public string NotSoldText { get; private set; } = string.Empty;
    public StatTone NotSoldTone { get; private set; }
    public string NotSoldName { get; private set; } = string.Empty;
    public string TiedUpText { get; private set; } = string.Empty;

    /// <summary>The unit the formatted amount carries, apart from it, for markup that marks them apart.</summary>
    public string TiedUpAffix { get; private set; } = string.Empty;
    public StatTone TiedUpTone { get; private set; }

    /// <summary>False when the result carries no stock value — a viewer who may not see cost.</summary>
    public bool ShowsTiedUp => last?.TiedUp is not null;

    /// <summary>Whether the viewer may see profit, which is worked out from cost: only when the cost figure came back.</summary>
    public bool ShowProfit => ShowsTiedUp;

    /// <summary>Number of tile columns shown along the row.</summary>
    public int TileColumns => 2 + (ShowsSold ? 1 : 0) + (ShowsTiedUp ? 1 : 0);
    /// <summary>No product made yet.</summary>
    public bool IsNewShop => last?.Counts is { CatalogueSize: 0 };
    /// <summary>
    /// Best sellers need both a painted, unrefused result and sales figures in it.
    /// </summary>
    public bool ShowsBestSellers => ShowFigures && ShowsSold;
    /// <summary>Caption over the best-seller ranking.</summary>
    public string BestCaption { get; private set; } = string.Empty;

    /// <summary>True when the sales figures carry profit.</summary>
    public bool ShowsProfit => last?.Sales?.Profit is not null;
    public ObservableCollection<BestSellerRow> Leaders { get; }
    /// <summary>
    /// Derived from the collection, so it only changes after PaintSales refills Leaders.
    /// </summary>
    public bool HasLeaders => Leaders.Count > 0;
    public string EmptyTitle { get; private set; } = string.Empty;
    public string EmptyBody { get; private set; } = string.Empty;
    public string FooterText { get; private set; } = string.Empty;

    /// <summary>A ranked product has a profit entry that carries no figure yet.</summary>
    public bool ShowsProfitPending { get; private set; }

    public bool ShowsRankingLink => CanOpenRanking && HasLeaders;

    public ObservableCollection<AttentionRow> Attention { get; }
    public bool ShowsAttention => ShowFigures && !IsNewShop;
    public bool ShowsGetStarted => ShowFigures && IsNewShop;

    /// <summary>Whether the account may open the import page.</summary>
    public bool CanImport => links.CanOpen(NavigationDestination.ProductsImport);
    /// <summary>The categories destination's own authority decides whether setting that up is offered at all.</summary>
    public bool CanSetUpCategories => links.CanOpen(NavigationDestination.ProductsCategories);

    /// <summary>
    /// Chooses the wording by whether the import page is offered, so the caption does not point at
    /// an action the account cannot take.
    /// </summary>
    public string StartCaption => CanImport ? Words["start_caption"] : Words["start_caption_two"];

    /// <summary>
    /// With best sellers shown, attention takes the second column alone; otherwise it starts in the
    /// first and spans both.
    /// </summary>
    public int AttentionColumn => ShowsBestSellers ? 1 : 0;
    public int AttentionSpan => ShowsBestSellers ? 1 : 2;

    public string ProvenanceText { get; private set; } = string.Empty;
    public ProvenanceTone ProvenanceTone { get; private set; }

    public string Refusal { get; private set; } = string.Empty;
    public bool IsRefused => Refusal.Length > 0;
    public string Notice { get; private set; } = string.Empty;
    public bool IsBusy { get; private set; }
    public bool ShowLoading { get; private set; }
    public bool CanCancelRead { get; private set; }
    /// <summary>
    /// A refusal hides figures even if an earlier result is still held.
    /// </summary>
    public bool ShowFigures => !IsRefused && last is not null;

    /// <summary>Reads the dashboard for the range the picker currently names, then re-reads the coverage clock.</summary>
    /// <remarks>
    /// The delay is concealment: a quick query finishes before it expires and paints without ever having shown
    /// «Loading…» or «Cancel», while a slow one earns both.
    /// </remarks>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if (disposed) return;
        // The previous read is cancelled before its source is disposed, so its query sees the
        // cancellation rather than running on.
        reading?.Cancel();
        reading?.Dispose();
        // Linked so either the caller's token or a later Cancel here stops this read.
        reading = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = reading.Token;
        var mine = ++generation;
        // Actor and selection are captured before any await; a picker change during the read
        // starts its own read instead of altering this one.
        var who = actor();
        var selection = Duration.Selection;
        // Loading and Cancel stay hidden at first; IndicateAsync turns them on only if this read
        // is still busy after its delays.
        IsBusy = true; ShowLoading = false; CanCancelRead = false;
        NotifyState();
        // Not awaited, so the indicator timers run alongside the query.
        _ = IndicateAsync(mine, token);
        try
        {
            // Without an actor nothing is queried; the finally block still clears the busy state.
            if (who is null) { Refuse(); return; }
            var clock = links.Coverage;
            // The query runs on the thread pool, and resuming with ConfigureAwait(true) brings the
            // property and collection writes back to the captured context. The coverage clock is
            // read only when the query was executed.
            var (outcome, coverage) = await Task.Run(async () =>
            {
                var result = await query.InvokeAsync(who, new ProductsDashboardRequest(selection.Range), token)
                    .ConfigureAwait(false);
                return (result, result.Verdict == GuardVerdict.Executed ? clock() : null);
            }, token).ConfigureAwait(true);
            // A disposed model or a newer read makes this result stale, so it is dropped
            // unpainted.
            if (disposed || mine != generation) return;
            // Any verdict other than Executed, or an executed outcome without a result, is shown
            // as a refusal.
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } result)
            { Refuse(); return; }
            Refusal = string.Empty; Notice = string.Empty;
            // Result, coverage and selection are stored together so later repaints from Resolve
            // stay consistent.
            last = result; lastCoverage = coverage; applied = selection;
            Paint(result);
        }
        catch (OperationCanceledException) { /* Cancel, Hide or a newer read */ }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        { if (mine == generation && !disposed) Notice = Words["failed"]; }
        finally
        {
            // Only the newest live read clears the busy flags; a stale read must not hide the
            // indicator of the read that replaced it.
            if (mine == generation && !disposed)
            { IsBusy = false; ShowLoading = false; CanCancelRead = false; NotifyState(); }
        }
    }

    /// <summary>Re-selects a rolling preset whose range has moved on, then reloads.</summary>
    public void OnShown(bool firstTime)
    {
        // The first showing and a disposed model return without loading.
        if (firstTime || disposed) return;
        var current = Duration.Selection;
        // A rolling preset moves when today's range for it differs from the stored one; for
        // example Last30Days picked yesterday now ends one day later. Custom ranges and presets
        // outside the picker's list are left as they are.
        var rolls = current.Preset is not ReportPreset.Custom && Duration.AvailablePresets.Contains(current.Preset)
            && ReportRange.Of(current.Preset, today(), firstDayOfWeek()) != current.Range;
        if (rolls) Duration.Select(current.Preset);
        // Loads whether or not the preset was re-selected.
        _ = LoadAsync();
    }

    public void OnHidden()
    {
        if (!disposed) CancelRead();
    }

    public void CancelRead()
    {
        // Raising the generation makes the cancelled read skip both painting and its own finally
        // cleanup, so the flags are cleared here instead.
        generation++;
        reading?.Cancel();
        IsBusy = false; ShowLoading = false; CanCancelRead = false;
        NotifyState();
    }

    /// <summary>Reloads after the workspace changed.</summary>
    public void OnWorkspaceChanged()
    {
        if (!disposed) _ = LoadAsync();
    }

    public void OpenActive() => links.Products(ProductsIntent.Worklist(ProductListChip.All));
    public void OpenNotSold() => links.Products(ProductsIntent.Worklist(ProductListChip.NotSold));
    public void OpenRanking()
    {
        // Needs both permission and sales figures, and passes the range of the painted sales
        // rather than the picker's current one.
        if (CanOpenRanking && last?.Sales is { } sales) links.OpenRanking!(sales.Range);
    }

    public void OpenAttention(ProductsAttention kind)
    {
        // Maps each attention kind to its list filter; any other value throws.
        var chip = kind switch
        {
            ProductsAttention.Incomplete => ProductListChip.Incomplete,
            ProductsAttention.NoBarcode => ProductListChip.NoBarcode,
            ProductsAttention.NoCategory => ProductListChip.NoCategory,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a declared attention row."),
        };
        links.Products(ProductsIntent.Worklist(chip));
    }

    public void OpenProduct(Guid productUid) => links.Products(ProductsIntent.ProductHistory(productUid));
    public void AddFirstProduct() => links.Products(ProductsIntent.NewProduct());
    public void SetUpCategories() => links.Products(ProductsIntent.Page(NavigationDestination.ProductsCategories));
    public void Import() => links.Navigate(NavigationDestination.ProductsImport);

    public void Dispose()
    {
        // Setting disposed and raising the generation makes an in-flight read and its indicator
        // timers drop out at their next check.
        disposed = true; generation++;
        reading?.Cancel(); reading?.Dispose();
        Duration.Applied -= OnDurationApplied;
    }

    protected override void Resolve()
    {
        // Collects every public static ResourceKey field of the key class by reflection and
        // localises each one under its prefix-free name.
        Words = typeof(ProductsDashboardStringKeys).GetFields(System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.Static)
            .Where(field => field.FieldType == typeof(ResourceKey))
            .Select(field => (ResourceKey)field.GetValue(null)!)
            .Where(key => key != ProductsDashboardStringKeys.FooterCount)
            .ToDictionary(
                key => key.ToString().Replace(Prefix, string.Empty, StringComparison.Ordinal),
                key => localiser.Text(key));
        // A locale change has to rebuild every composed string, so a held result is repainted in
        // the new words.
        if (last is { } result) { Paint(result); NotifyState(); }
    }

    private void OnDurationApplied(object? sender, DurationSelection selection)
    {
        if (!disposed) _ = LoadAsync();
    }

    private void NotifyState()
    {
        // An empty property name tells listeners, by the INotifyPropertyChanged convention, that
        // every property may have changed.
        Notify(string.Empty);
    }

    private void Refuse()
    {
        // Clearing last and both collections makes ShowFigures false and empties the rows; callers
        // inside LoadAsync rely on its finally block to notify.
        Refusal = Words["refused"];
        last = null;
        Leaders.Clear();
        Attention.Clear();
    }

    /// <summary>
    /// Rebuilds the full key from Prefix and fills named placeholders; passing the same name twice
    /// makes ToDictionary throw.
    /// </summary>
    private string Text(string key, params (string Name, string Value)[] values) =>
        localiser.Text(ResourceKey.For(Prefix + key), values.ToDictionary(value => value.Name, value => value.Value));

    /// <summary>The «Nth» string for a rank.</summary>
    private string Rank(int rank) => Text("rank", ("rank", formatter.Count(rank)));

    /// <summary>The applied period spelled up as what it covers — a name and the dates it opens and closes on.</summary>
    private string RangeName() => Duration.Name + " " + Duration.Dates;

    /// <summary>Shows «Loading…» after a short delay, and offers cancelling after a longer one.</summary>
    private async Task IndicateAsync(int mine, CancellationToken token)
    {
        try
        {
            // The first check comes after 400 ms and the second after a further 1600 ms, so Cancel
            // appears about two seconds after the read started, and only if that read is still
            // current and busy.
            await Task.Delay(400, token).ConfigureAwait(true);
            if (disposed || mine != generation || !IsBusy) return;
            ShowLoading = true; NotifyState();
            await Task.Delay(1600, token).ConfigureAwait(true);
            if (disposed || mine != generation || !IsBusy) return;
            CanCancelRead = true; NotifyState();
        }
        catch (OperationCanceledException) { }
    }

    private void Paint(ProductsDashboardResult result)
    {
        var counts = result.Counts;
        // An empty catalogue counts as a new shop, which swaps zero figures for the no-figure
        // word.
        var newShop = counts.CatalogueSize == 0;
        ActiveText = formatter.Count(counts.Active);
        // Only the true zero turns grey.
        ActiveTone = counts.Active > 0 ? StatTone.Blue : StatTone.Muted;
        ActiveName = Text("open_active", ("label", Words["active"]), ("count", ActiveText));
        // A shop with no products yet shows no figure instead of a zero.
        NotSoldText = newShop ? Words["no_figure"] : formatter.Count(counts.NotSold);
        NotSoldTone = counts.NotSold > 0 ? StatTone.Blue : StatTone.Muted;
        NotSoldName = Text("open_active", ("label", Words["not_sold"]), ("count", NotSoldText));
        // Null means no figure can be named, never zero.
        if (result.TiedUp is { } tiedUp)
        {
            TiedUpText = newShop ? Words["no_figure"] : formatter.AmountPlain(tiedUp);
            TiedUpAffix = newShop ? string.Empty : Mark.Text;
            TiedUpTone = tiedUp.IsZero ? StatTone.Muted : StatTone.Blue;
        }
        // Sales, attention and provenance are repainted on every Paint, in that order, from the
        // same result.
        PaintSales(result.Sales, newShop);
        PaintAttention(counts);
        PaintProvenance();
    }

    /// <summary>Repaints the applied range's sales block whole.</summary>
    private void PaintSales(ProductsDashboardSales? sales, bool newShop)
    {
        // Cleared before the null check, so a result without sales leaves no old rows behind.
        Leaders.Clear();
        if (sales is null) return;
        // Presets without their own wording fall back to «period».
        SoldLabel = applied.Preset switch
        {
            ReportPreset.Today => Words["sold_today"],
            ReportPreset.ThisMonth => Words["sold_month"],
            _ => Words["sold_period"],
        };
        // The label comes from applied, the selection of the painted result.
        SoldText = formatter.Count(sales.SoldCount);
        // Only a true zero turns grey.
        SoldTone = sales.SoldCount > 0 ? StatTone.Blue : StatTone.Muted;
        SoldName = Text("open_sold", ("label", SoldLabel), ("count", SoldText), ("range", RangeName()));
        var withProfit = sales.Profit is not null;
        var anyLeaders = sales.Leaders.Count > 0;
        // With ranked products the caption names the dates; with none it uses the new-caption
        // wording, and each has a profit variant.
        BestCaption = anyLeaders
            ? Text(withProfit ? "best_caption_profit" : "best_caption", ("range", Duration.Dates))
            : Words[withProfit ? "best_new_caption_profit" : "best_new_caption"];
        EmptyTitle = newShop ? Words["empty_new_title"] : Words["empty_range_title"];
        EmptyBody = newShop ? Words["empty_new_body"] : Words["empty_range_body"];
        // The plural form is chosen by SoldCount, while shown carries how many leaders are listed.
        FooterText = localiser.Plural(ProductsDashboardStringKeys.FooterCount, sales.SoldCount,
            new Dictionary<string, string>
            {
                ["shown"] = formatter.Count(sales.Leaders.Count),
                ["count"] = formatter.Count(sales.SoldCount),
            });
        // Reset here, then set if any leader has a profit entry whose figure is still null.
        ShowsProfitPending = false;
        foreach (var leader in sales.Leaders)
        {
            // The claim is null when there is no profit map or when this product has no entry in
            // it.
            var claim = sales.Profit is not null && sales.Profit.TryGetValue(leader.ProductUid, out var tally)
                ? tally : (BestSellerProfit?)null;
            // A variant's option words are appended only when there are some. For example, "Shirt · XL".
            var leaderName = leader.VariantKey.Length > 0 ? $"{leader.Name} · {leader.VariantKey}" : leader.Name;
            var units = formatter.Quantity(leader.Units);
            var sold = formatter.AmountPlain(leader.Sales);
            var unitsRank = Rank(leader.UnitsRank);
            var salesRank = Rank(leader.SalesRank);
            // Shows the earned profit, the no-figure word when profits exist but not for this
            // product, or nothing when the result carries no profit.
            var profit = claim?.Profit is { } earned ? formatter.AmountPlain(earned)
                : withProfit ? Words["no_figure"] : string.Empty;
            var profitRank = claim?.Rank is { } rank ? Rank(rank) : string.Empty;
            ShowsProfitPending |= withProfit && claim is { Profit: null };
            var announcement = withProfit
                ? Text("open_product_profit", ("name", leaderName), ("units", units), ("units_rank", unitsRank),
                    ("sales", sold), ("sales_rank", salesRank), ("profit", profit), ("profit_rank", profitRank))
                : Text("open_product", ("name", leaderName), ("units", units), ("units_rank", unitsRank),
                    ("sales", sold), ("sales_rank", salesRank));
            // Each rank flag marks the top three; a missing profit rank never matches, so no
            // highlight. The daily amounts become a read-only list of doubles.
            Leaders.Add(new BestSellerRow(
                leader.ProductUid, leaderName,
                leader.IsIncomplete ? Words["incomplete_tag"] : string.Empty,
                units, unitsRank, leader.UnitsRank <= 3,
                sold, salesRank, leader.SalesRank <= 3,
                profit, profitRank, claim?.Rank is <= 3,
                new System.Collections.ObjectModel.ReadOnlyCollection<double>(new List<double>(
                    leader.Daily.Select(day => (double)day.ToDecimal()))),
                announcement));
        }
    }

    /// <summary>The attention block: three fixed rows, always in the same order.</summary>
    private void PaintAttention(ProductsDashboardCounts counts)
    {
        Attention.Clear();
        // Only incomplete products can raise a warning, and only when some exist; the other two
        // rows never warn.
        Row(ProductsAttention.Incomplete, "incomplete", counts.Incomplete, counts.Incomplete > 0);
        Row(ProductsAttention.NoBarcode, "no_barcode", counts.NoBarcode, false);
        Row(ProductsAttention.NoCategory, "no_category", counts.NoCategory, false);
    }

    private void PaintProvenance()
    {
        // Without a coverage clock no provenance line is shown.
        if (lastCoverage is not { } coverage) { ProvenanceText = string.Empty; return; }
        // A default timestamp, year 1, is replaced by the current time before it is quoted.
        var asOf = coverage.AsOfUtc.Year > 1 ? coverage.AsOfUtc : now();
        // Seeding and uncounted sales both leave the figures marked incomplete.
        ProvenanceTone = ProvenanceTone.Incomplete;
        if (coverage.Seeding) { ProvenanceText = Words["provenance_seeding"]; return; }
        if (coverage.Uncounted.Count > 0) { ProvenanceText = Words["provenance_behind"]; return; }
        ProvenanceTone = ProvenanceTone.Complete;
        // When the time is clock-derived or may not be quoted, a generic wording replaces the
        // timestamp.
        ProvenanceText = coverage.ClockDerived || !coverage.MayQuoteTime
            ? Words["provenance_derived"]
            : Text("provenance_ok", ("time", formatter.TimeOf(asOf)));
    }

    private void Row(ProductsAttention kind, string key, int count, bool warning)
    {
        // The formatted count serves both as the figure and inside the open_list announcement.
        var figure = formatter.Count(count);
        Attention.Add(new AttentionRow(kind, Words[key], Words[key + "_sub"], figure, warning,
            Text("open_list", ("label", Words[key]), ("count", figure))));
    }
}
