using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The control half of the review page, built once over the grid and reused every time the
/// list is shown. On entry it re-reads the changed rows, so values changed elsewhere since
/// loading and stock that has moved are put to the author before the page trusts them, and it
/// keeps the checking notice up until the answer comes. Released on leaving.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditReviewModel : INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly BulkEditGridViewModel grid;
    private readonly BulkEditPageServices services;

    private BulkEditReviewFilter filter = BulkEditReviewFilter.All;
    private int changeCount;
    private int productCount;
    private bool isChecking;
    private readonly List<(Guid Product, BulkEditColumnKey Column, BulkEditValue Value)> conflicts = new();
    private readonly List<(Guid Product, Quantity Now)> moved = new();

    /// <summary>
    /// The reasons the server gave on a save, kept apart from the grid's own refusals —
    /// they stand until they are replaced or dropped.
    /// </summary>
    private readonly List<BulkEditRefusal> serverRefusals = new();

    private readonly List<BulkEditReviewLine> allLines = new();
    private readonly Dictionary<(Guid Product, Guid Batch), string> lotNames = new();
    private string note = string.Empty;
    /// <summary>
    /// There are four slots, in filter order. It is replaced whole by BuildLines and reset by
    /// Release.
    /// </summary>
    private int[] counts = new int[4];

    /// <summary>True if the set shows the cost column, so the adjustments are valued.</summary>
    private bool hasCost;

    /// <summary>The changes shown on the page under the current filter.</summary>
    public BatchCollection<BulkEditReviewLine> Lines { get; } = new();

    /// <summary>Decisions that still need an answer — drives the blocked notice and the button.</summary>
    public BatchCollection<BulkEditSettleItem> Settle { get; } = new();

    /// <summary>One row per stock reason: what it touches and what it comes to.</summary>
    public BatchCollection<BulkEditAdjustmentRow> Adjustments { get; } = new();

    /// <summary>New categories the save will create, each with the product count it lands on.</summary>
    public BatchCollection<BulkEditAdjustmentRow> NewCategories { get; } = new();

    /// <summary>The heading the new-categories block reads.</summary>
    public string NewCategoriesHeading { get; private set; } = string.Empty;

    /// <summary>The note on what a new category is and what creating it changes — fixed words.</summary>
    public string NewCategoriesNote { get; private set; } = string.Empty;

    /// <summary>The filter chips, by kind, each carrying its own count in its title.</summary>
    public IReadOnlyList<BulkEditReviewFilterChoice> Filters { get; } =
    [
        new(BulkEditReviewFilter.All),
        new(BulkEditReviewFilter.Prices),
        new(BulkEditReviewFilter.Stock),
        new(BulkEditReviewFilter.Other),
    ];

    /// <summary>Everything the view prints that is not one of the lines — resolved against the current culture.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    /// <summary>The promise under the heading, with the time filled in.</summary>
    public string Promise { get; private set; } = string.Empty;

    /// <summary>Built by the grid page; do not create directly.</summary>
    internal BulkEditReviewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        BulkEditGridViewModel grid,
        BulkEditPageServices services)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(services);
        this.localiser = localiser;
        this.formatter = formatter;
        this.grid = grid;
        this.services = services;
        Resolve();
    }

    /// <inheritdoc/>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised after a settle click has been applied to the grid and the model — Save re-arms on it.</summary>
    public event EventHandler? Answered;

    /// <summary>The page should show this cell in the grid.</summary>
    public event EventHandler<(Guid Product, BulkEditColumnKey? Column)>? GoToRequested;

    /// <summary>True if there is anything to say about new categories — the block hides otherwise.</summary>
    public bool HasNewCategories => NewCategories.Count > 0;

    /// <summary>Which kind is showing. Changing this fills <see cref="Lines"/>.</summary>
    public BulkEditReviewFilterChoice SelectedFilter
    {
        // Filters is indexed by the enum's numeric value, so the chip list must stay in the same
        // order as BulkEditReviewFilter.
        get => Filters[(int)filter];
        set
        {
            // A null choice, or the filter already showing, leaves the lines untouched.
            if (value == null || value.Value == filter) return;
            filter = value.Value;
            FillLines();
            Notify(nameof(SelectedFilter));
        }
    }

    /// <summary>The heading: how many changes and across how many products.</summary>
    public string Heading => localiser.Plural(
        BulkEditPageStringKeys.ReviewHeading,
        changeCount,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = formatter.Count(changeCount),
            ["products"] = localiser.Plural(
                BulkEditPageStringKeys.PagePendingProducts,
                productCount,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(productCount) }),
        });

    /// <summary>The number of changes, for the save dialog and the tests.</summary>
    public int ChangeCount => changeCount;

    /// <summary>The number of products the changes cover.</summary>
    public int ProductCount => productCount;

    /// <summary>How many decisions still need an answer.</summary>
    public int UnsettledCount => Settle.Count;

    /// <summary>True while anything is unanswered — the notice shows and nothing may apply.</summary>
    public bool HasUnsettled => Settle.Count > 0;

    /// <summary>True once it is safe to enable Apply: nothing unanswered now, and nothing would be decided later.</summary>
    public bool IsSettled => Settle.Count == 0 && !isChecking;

    /// <summary>True while the changed rows are being re-read on entering.</summary>
    public bool IsChecking => isChecking;

    /// <summary>True when there is nothing to change at all.</summary>
    public bool IsEmpty => changeCount == 0;

    /// <summary>True while there is something to save.</summary>
    public bool HasChanges => changeCount > 0;

    /// <summary>True if the adjustments block has lines.</summary>
    public bool HasAdjustments => Adjustments.Count > 0;

    /// <summary>True when there are no stock adjustments and the block shows its fixed text.</summary>
    public bool NoAdjustments => Adjustments.Count == 0;

    /// <summary>The note to record with the stock changes. Empty is allowed.</summary>
    public string StockNote
    {
        get => note;
        set
        {
            // Null is stored as empty, so the setter never holds null.
            var next = value ?? string.Empty;
            if (note == next) return;
            note = next;
            Notify(nameof(StockNote));
        }
    }

    /// <summary>
    /// Enters the list: lays out what the author changed, then re-reads the changed rows and
    /// the lots of the products whose stock changes — a value changed elsewhere since loading
    /// becomes a conflict, and an on-hand count that moved becomes a decision.
    /// </summary>
    public async System.Threading.Tasks.Task EnterAsync(CancellationToken cancellationToken = default)
    {
        // Decisions from an earlier entry are cleared first. The server's reasons are kept, since
        // they stand until they are replaced or dropped.
        conflicts.Clear();
        moved.Clear();
        lotNames.Clear();

        var changed = grid.ChangedProducts();
        var set = grid.Set;
        // With nothing changed or no set loaded, no re-read takes place. Rebuild still runs so
        // lines and decisions left from an earlier visit are cleared.
        if (changed.Count == 0 || set == null)
        {
            Rebuild();
            return;
        }
        // The author's lines are shown before the slow re-read so the page is not blank while
        // checking.
        BuildLines();
        FillLines();
        Resolve();
        Notify(string.Empty);

        // IsSettled reads isChecking, so both are raised. Apply stays off until the re-read ends.
        isChecking = true;
        Notify(nameof(IsChecking));
        Notify(nameof(IsSettled));
        var pending = grid.PendingChanges();
        var stock = grid.PendingStock();
        // Lots are read only for products with a stock change that names a batch. The lot names
        // read here are what LotName returns later, and a lot that is not found shows as empty
        // text.
        var lotProducts = stock.Where(change => change.BatchUid != null)
            .Select(change => change.ProductUid).Distinct().ToArray();
        try
        {
            // The re-read runs off the calling thread, and ConfigureAwait(true) brings the rest
            // back onto it, because everything after the await fills lists the view is bound to.
            // Cancelling throws here, so no conflicts or moved counts are added, but the finally
            // block still runs.
            var (fresh, lots) = await System.Threading.Tasks.Task.Run(() =>
            {
                var loaded = services.Query.LoadRows(changed, set.LocationUid);
                var names = new Dictionary<(Guid, Guid), string>();
                foreach (var product in lotProducts)
                    foreach (var lot in services.Query.LotsOf(product, set.LocationUid))
                        names[(product, lot.BatchUid)] = lot.BatchNumber;
                return (loaded, names);
            }, cancellationToken).ConfigureAwait(true);
            foreach (var ((product, batch), number) in lots)
                lotNames[(product, batch)] = number;
            var rows = fresh.Rows.ToDictionary(row => row.ProductUid);
            foreach (var change in pending)
            {
                // A changed product the re-read did not return is skipped. It raises neither a
                // conflict nor a moved decision.
                if (!rows.TryGetValue(change.ProductUid, out var now)) continue;
                // A conflict needs the column to be present in the fresh row and to differ from
                // the value the change was made against. A column missing from the fresh row is
                // not treated as changed elsewhere.
                if (now.Values.TryGetValue(change.Key, out var current)
                    && !BulkEditGridViewModel.SameValue(current, change.Before))
                    conflicts.Add((change.ProductUid, change.Key, current));
            }

            var onHand = new BulkEditColumnKey(BulkEditColumn.OnHand, null);
            foreach (var change in stock.Where(change => change.BatchUid == null))
            {
                if (!rows.TryGetValue(change.ProductUid, out var now)
                    || !now.Values.TryGetValue(onHand, out var current) || current.Quantity is not { IsSpecified: true } arrived)
                    continue;
                // Counts are compared in scaled units, so a pure formatting difference never shows
                // as a move. Only the first whole-product change for a product adds an entry, so a
                // product gets one moved decision however many stock changes it carries.
                if (arrived.ScaledUnits != change.LoadedOnHand.ScaledUnits
                    && moved.TrueForAll(each => each.Product != change.ProductUid))
                    moved.Add((change.ProductUid, arrived));
            }
        }
        finally
        {
            // This runs on success, on cancellation and on failure alike, so the checking notice
            // never sticks and Apply is not held back forever. Rebuild then shows whatever
            // conflicts and moved counts were collected before any exception.
            isChecking = false;
            Notify(nameof(IsChecking));
            Rebuild();
        }
    }

    /// <summary>Everything dropped, nothing settled — the page is gone and nothing here may answer it.</summary>
    internal void Release()
    {
        conflicts.Clear();
        moved.Clear();
        serverRefusals.Clear();
        lotNames.Clear();
        allLines.Clear();
        // The collections are emptied rather than replaced, so bindings held by the view stay
        // attached.
        Lines.ReplaceAll([]);
        Settle.ReplaceAll([]);
        Adjustments.ReplaceAll([]);
        NewCategories.ReplaceAll([]);
        changeCount = 0;
        productCount = 0;
        counts = new int[4];
        Notify(string.Empty);
    }

    /// <summary>Forgets the reasons the server gave.</summary>
    internal void ResetServerRefusals() => serverRefusals.Clear();

    /// <summary>Replaces the server's reasons with these and rebuilds, then re-arms Save.</summary>
    internal void AddServerRefusals(IEnumerable<BulkEditRefusal> refusals)
    {
        ArgumentNullException.ThrowIfNull(refusals);
        serverRefusals.Clear();
        serverRefusals.AddRange(refusals);
        Rebuild();
        // Save is re-armed even when the new reasons match the old ones.
        Answered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rebuilds the lines and the settle list from the grid's current state.</summary>
    public void Rebuild()
    {
        var pending = grid.PendingRefusals();
        BuildLines(pending);
        FillLines();
        BuildSettle(pending);
        BuildAdjustments();
        BuildNewCategories();
        Resolve();
        Notify(string.Empty);
    }

    /// <summary>Re-resolves the words and rebuilds, for a change of language.</summary>
    public void Refresh()
    {
        Resolve();
        Rebuild();
    }

    /// <summary>Resolves the filter titles, the promise and the words against the current culture.</summary>
    private void Resolve()
    {
        // The indexes line up with the counts array: all, prices, stock, other.
        Filters[0].Title = Counted(BulkEditPageStringKeys.ReviewFilterAll, counts[0]);
        Filters[1].Title = Counted(BulkEditPageStringKeys.ReviewFilterPrices, counts[1]);
        Filters[2].Title = Counted(BulkEditPageStringKeys.ReviewFilterStock, counts[2]);
        Filters[3].Title = Counted(BulkEditPageStringKeys.ReviewFilterOther, counts[3]);

        // The deadline is computed from the clock at the time of the call, so the promise stays
        // fixed until Resolve runs again on entry, on a rebuild or on a refresh.
        var until = services.Clock.GetUtcNow() + BulkEditPolicy.UndoWindow;
        Promise = localiser.Text(
            BulkEditPageStringKeys.ReviewPromise,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = UntilText(until) });
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["col_product"] = localiser.Text(BulkEditPageStringKeys.ReviewColProduct),
            ["col_what"] = localiser.Text(BulkEditPageStringKeys.ReviewColWhat),
            ["col_was"] = localiser.Text(BulkEditPageStringKeys.ReviewColWas),
            ["col_now"] = localiser.Text(BulkEditPageStringKeys.ReviewColNow),
            ["empty"] = localiser.Text(BulkEditPageStringKeys.ReviewEmpty),
            ["settle"] = localiser.Text(BulkEditPageStringKeys.ReviewSettle),
            ["settle_none"] = localiser.Text(BulkEditPageStringKeys.ReviewSettleNone),
            ["adjustments"] = localiser.Text(BulkEditPageStringKeys.ReviewAdjustments),
            ["adjustments_none"] = localiser.Text(BulkEditPageStringKeys.ReviewAdjustmentsNone),
            ["note"] = localiser.Text(BulkEditPageStringKeys.ReviewNote),
            ["reread"] = localiser.Text(BulkEditPageStringKeys.ReviewReread),
        };
    }

    private string Counted(ResourceKey key, int count) =>
        localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(count) });

    /// <summary>
    /// The apply-by time: just the time when it falls today, the time as tomorrow when it
    /// falls tomorrow, and the full date and time otherwise.
    /// </summary>
    internal string UntilText(DateTimeOffset until)
    {
        var now = services.Clock.GetUtcNow();
        var time = formatter.TimeOf(until);
        // Days are compared through the formatter's date text, so "today" and "tomorrow" follow
        // the formatter's calendar rather than raw UTC dates.
        if (formatter.DateOf(now) == formatter.DateOf(until))
            return localiser.Text(
                BulkEditPageStringKeys.ReviewPromiseToday,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = time });
        if (formatter.DateOf(now.AddDays(1)) == formatter.DateOf(until))
            return localiser.Text(
                BulkEditPageStringKeys.ReviewPromiseTomorrow,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["time"] = time });
        return formatter.DateAndTime(until);
    }

    /// <summary>The filter a column belongs to — prices and quantities are what people look for.</summary>
    private static BulkEditReviewFilter FilterOf(BulkEditColumn column) => BulkEditColumns.GroupOf(column) switch
    {
        BulkEditColumnGroup.Prices or BulkEditColumnGroup.PriceLists => BulkEditReviewFilter.Prices,
        BulkEditColumnGroup.Stock => BulkEditReviewFilter.Stock,
        _ when column == BulkEditColumn.PackPrice => BulkEditReviewFilter.Prices,
        _ when column == BulkEditColumn.PackStock => BulkEditReviewFilter.Stock,
        _ => BulkEditReviewFilter.Other,
    };

    /// <summary>Lays out every change as a line, grouped by product, with the refused ones marked.</summary>
    private void BuildLines(IReadOnlyList<BulkEditRefusal>? pendingRefusals = null)
    {
        allLines.Clear();
        // hasCost is set here and read by BuildAdjustments. Rebuild therefore has to call
        // BuildLines before BuildAdjustments.
        hasCost = grid.Set?.Columns.Any(spec => spec.Key.Column == BulkEditColumn.Cost) ?? false;
        var pending = grid.PendingChanges();
        var stock = grid.PendingStock();
        var refused = new HashSet<(Guid Product, BulkEditColumnKey? Column)>(
            (pendingRefusals ?? grid.PendingRefusals()).Select(each => (each.ProductUid, each.Key)));
        var stockRefused = stock.ToLookup(change => change.ProductUid);
        var byProduct = new Dictionary<Guid, List<BulkEditChange>>();
        foreach (var change in pending)
        {
            if (!byProduct.TryGetValue(change.ProductUid, out var list))
                byProduct[change.ProductUid] = list = [];
            list.Add(change);
        }
        foreach (var product in grid.ChangedProducts())
        {
            var name = grid.ProductName(product);
            var first = true;
            if (byProduct.TryGetValue(product, out var values))
            {
                foreach (var change in values)
                {
                    var isRefused = refused.Contains((product, change.Key));
                    allLines.Add(new BulkEditReviewLine(
                        FilterOf(change.Key.Column),
                        name,
                        first,
                        grid.ColumnTitleOf(change.Key),
                        grid.ValueText(product, change.Key, change.Before),
                        grid.ValueText(product, change.Key, change.After),
                        isRefused ? grid.RefusalTextOf(product, change.Key) : string.Empty,
                        isRefused));
                    first = false;
                }
            }
            foreach (var change in stockRefused[product])
            {
                // This is the count the author expects, based on the on-hand figure as it was
                // loaded and not as re-read.
                var after = change.LoadedOnHand + change.Delta;
                // Stock lines are refused through the whole-product On-hand cell, so a refusal
                // there marks every stock line of the product, lot lines included.
                var isRefused = refused.Contains((product, new BulkEditColumnKey(BulkEditColumn.OnHand, null)));
                allLines.Add(new BulkEditReviewLine(
                    BulkEditReviewFilter.Stock,
                    name,
                    first,
                    grid.ColumnTitleOf(new BulkEditColumnKey(BulkEditColumn.OnHand, null)),
                    formatter.Quantity(change.LoadedOnHand),
                    NewStockText(product, change, after),
                    isRefused ? grid.RefusalTextOf(product, new BulkEditColumnKey(BulkEditColumn.OnHand, null)) : StockNoteOf(change),
                    isRefused));
                first = false;
            }
        }

        // Every line counts, refused ones too. Stock lines are counted one each, next to the cell
        // changes.
        changeCount = allLines.Count;
        productCount = grid.ProductCount;
        counts = new[]
        {
            allLines.Count,
            allLines.Count(line => line.Filter == BulkEditReviewFilter.Prices),
            allLines.Count(line => line.Filter == BulkEditReviewFilter.Stock),
            allLines.Count(line => line.Filter == BulkEditReviewFilter.Other),
        };
    }

    /// <summary>The value an On-hand cell lands on, with the packs typed where there are any.</summary>
    private string NewStockText(Guid product, BulkEditStockChange change, Quantity after)
    {
        var number = formatter.Quantity(after);
        // Pack text applies only to a whole-product count. A lot line shows the bare quantity.
        var packs = change.BatchUid == null ? grid.PackTypedText(product) : string.Empty;
        return packs.Length == 0
            ? number
            : localiser.Text(BulkEditGridStringKeys.GridReviewPacks, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["quantity"] = number,
                ["packs"] = packs,
            });
    }

    /// <summary>The note the stock reason travels with: signed difference, reason and, for a lot, which one.</summary>
    private string StockNoteOf(BulkEditStockChange change)
    {
        var difference = SignedQuantity(change.Delta);
        var reason = grid.ReasonTitle(change.Reason);
        return change.BatchUid == null
            ? localiser.Text(BulkEditPageStringKeys.ReviewStockNote, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["difference"] = difference,
                ["reason"] = reason,
            })
            : localiser.Text(BulkEditPageStringKeys.ReviewStockNoteLot, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["difference"] = difference,
                ["reason"] = reason,
                ["lot"] = LotName(change),
            });
    }

    /// <summary>The lot's number as read on entering, or empty if it was not read.</summary>
    private string LotName(BulkEditStockChange change)
        => change.BatchUid is { } batch && lotNames.TryGetValue((change.ProductUid, batch), out var name) ? name : string.Empty;

    /// <summary>The difference with its sign, so "−3 kg" and "+3 kg" read apart.</summary>
    private string SignedQuantity(Quantity delta)
    {
        var magnitude = Quantity.FromScaledUnits(Math.Abs(delta.ScaledUnits), delta.Unit);
        // A typographic minus is used here, and zero reads as "+0".
        return (delta.ScaledUnits < 0 ? "−" : "+") + formatter.QuantityPlain(magnitude);
    }

    /// <summary>Puts the kept lines on the page, showing the product on the first line of each run.</summary>
    private void FillLines()
    {
        var shown = new List<BulkEditReviewLine>();
        var firstShown = false;
        string? previous = null;
        foreach (var line in allLines.Where(line => filter == BulkEditReviewFilter.All || line.Filter == filter))
        {
            // The product name shows on the line flagged to show it, on any line whose product
            // differs from the one above, and always on the first line shown. Filtering can split
            // a run, so this is worked out again on every fill.
            var showsProduct = line.ShowsProduct || line.Product != previous || !firstShown;
            shown.Add(line with { ShowsProduct = showsProduct });
            previous = line.Product;
            firstShown = true;
        }
        Lines.ReplaceAll(shown);
        Notify(nameof(IsEmpty));
        Notify(nameof(HasChanges));
    }

    /// <summary>Builds the settle list: refusals first, then conflicts, then moved stock.</summary>
    private void BuildSettle(IReadOnlyList<BulkEditRefusal> pendingRefusals)
    {
        var items = new List<BulkEditSettleItem>();
        foreach (var refusal in pendingRefusals)
        {
            var uid = refusal.ProductUid;
            var key = refusal.Key;
            items.Add(new BulkEditSettleItem(
                BulkEditSettleKind.Refused,
                localiser.Text(BulkEditPageStringKeys.ReviewRefusedLine, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = grid.ProductName(uid),
                    ["rule"] = refusal.StockReason != null ? grid.RuleText(refusal.Reason, null, refusal.StockReason) : grid.RefusalTextOf(uid, key),
                }),
                localiser.Text(BulkEditPageStringKeys.ReviewGoToCell),
                localiser.Text(BulkEditPageStringKeys.ReviewDrop),
                () => GoToRequested?.Invoke(this, (uid, key)),
                () => Drop(uid, key)));
        }
        // Server reasons that the grid already reports for the same product and cell are left out,
        // so one refusal never shows twice. Only the leftovers get their own item.
        var known = new HashSet<(Guid, BulkEditColumnKey?)>(
            pendingRefusals.Select(each => (each.ProductUid, each.Key)));
        foreach (var leftover in serverRefusals.Where(each => !known.Contains((each.ProductUid, each.Key))))
        {
            var uid = leftover.ProductUid;
            var key = leftover.Key;
            // The exact refusal instance is captured so Remove takes out this entry and not an
            // equal one shown alongside it.
            var mine = leftover;
            items.Add(new BulkEditSettleItem(
                BulkEditSettleKind.Refused,
                localiser.Text(BulkEditPageStringKeys.ReviewRefusedLine, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = grid.ProductName(uid),
                    ["rule"] = grid.RuleText(leftover.Reason, null, leftover.StockReason),
                }),
                localiser.Text(BulkEditPageStringKeys.ReviewGoToCell),
                localiser.Text(BulkEditPageStringKeys.ReviewDrop),
                () => GoToRequested?.Invoke(this, (uid, key)),
                () =>
                {
                    // A leftover with no cell has nothing to drop, so its drop action does nothing
                    // and the item stays until the server's reasons are replaced.
                    if (key is { } column)
                        Answer(() => grid.Drop(uid, column), () => serverRefusals.Remove(mine));
                }));
        }
        foreach (var (product, column, value) in conflicts)
        {
            items.Add(new BulkEditSettleItem(
                BulkEditSettleKind.Conflict,
                localiser.Text(BulkEditPageStringKeys.ReviewConflictLine, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = grid.ProductName(product),
                    ["column"] = grid.ColumnTitleOf(column),
                    ["current"] = grid.ValueText(product, column, value),
                }),
                localiser.Text(BulkEditPageStringKeys.ReviewPutMine),
                localiser.Text(BulkEditPageStringKeys.ReviewKeepTheirs),
                () => Answer(
                    () => grid.Rebase(product, column, value, true),
                    () => conflicts.RemoveAll(each => each.Product == product && each.Column == column)),
                () => Answer(
                    () => grid.Rebase(product, column, value, false),
                    () => conflicts.RemoveAll(each => each.Product == product && each.Column == column))));
        }
        var mainChanges = new Dictionary<Guid, BulkEditStockChange>();
        foreach (var change in grid.PendingStock())
            if (change.BatchUid == null) mainChanges.TryAdd(change.ProductUid, change);
        foreach (var (product, now) in moved)
        {
            if (mainChanges.TryGetValue(product, out var change))
            {
                var after = change.LoadedOnHand + change.Delta;
                // This is the difference that reaches the author's target from the count as it
                // stands now. For example, loaded 10, Delta −3, so after 7; if stock now reads 12,
                // "make it 7" means −5, while "keep mine" applies −3 to 12 and gives 9.
                var intended = after - now;
                items.Add(new BulkEditSettleItem(
                    BulkEditSettleKind.StockMoved,
                    localiser.Text(BulkEditPageStringKeys.ReviewStockMovedLine, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["product"] = grid.ProductName(product),
                        ["now"] = formatter.QuantityPlain(now),
                        ["was"] = formatter.QuantityPlain(change.LoadedOnHand),
                    }),
                    localiser.Text(BulkEditPageStringKeys.ReviewMakeIt, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["target"] = formatter.QuantityPlain(after),
                        ["difference"] = SignedQuantity(intended),
                    }),
                    localiser.Text(BulkEditPageStringKeys.ReviewKeepMine, new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["difference"] = SignedQuantity(change.Delta),
                        ["result"] = formatter.QuantityPlain(now + change.Delta),
                    }),
                    () => Answer(
                        () => grid.ResolveStockMoved(product, now, true),
                        () => moved.RemoveAll(each => each.Product == product)),
                    () => Answer(
                        () => grid.ResolveStockMoved(product, now, false),
                        () => moved.RemoveAll(each => each.Product == product))));
            }
        }
        Settle.ReplaceAll(items);
    }

    /// <summary>Drops a refused change from the grid, if it names a cell.</summary>
    private void Drop(
        Guid uid,
        BulkEditColumnKey? key)
    {
        // A refusal with no cell has nothing to drop, so the action does nothing.
        if (key is { } column) Answer(() => grid.Drop(uid, column), () => { });
    }

    /// <summary>Applies one of the author's answers to the grid and the model, rebuilds and re-arms Save.</summary>
    private void Answer(Action onGrid, Action onModel)
    {
        // The grid is changed before the model's own lists, and both happen before Rebuild,
        // because Rebuild reads the grid. Answered fires only after the page is consistent, so
        // Save re-arms against the final state.
        onGrid();
        onModel();
        Rebuild();
        Answered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One block per new category — what it will be called and how many products it lands on.</summary>
    private void BuildNewCategories()
    {
        var rows = new List<BulkEditAdjustmentRow>();
        foreach (var category in grid.NewCategoryPlan().Categories)
            rows.Add(new BulkEditAdjustmentRow(
                localiser.Plural(
                    BulkCreateStringKeys.ReviewNewCategory,
                    category.ProductCount,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["name"] = category.Path,
                        ["count"] = formatter.Count(category.ProductCount),
                    }),
                string.Empty));
        NewCategories.ReplaceAll(rows);
        // The heading is pluralised on the number of new categories, and it is still built when
        // there are none.
        NewCategoriesHeading = localiser.Plural(
            BulkEditPageStringKeys.ReviewNewCategories,
            rows.Count,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(rows.Count) });
        NewCategoriesNote = localiser.Text(BulkEditPageStringKeys.ReviewNewCategoriesNote);
    }

    /// <summary>Groups the stock changes by reason — one line each, with the products it touches and, where the cost column is shown, what the lines are worth. Rebuilt with the rest on every settle, so a withdrawn line leaves the block as well as the page.</summary>
    private void BuildAdjustments()
    {
        var rows = new List<BulkEditAdjustmentRow>();
        var pending = grid.PendingStock();
        var cost = new Dictionary<Guid, Money?>();
        if (hasCost && grid.Set is { } set)
        {
            var costColumn = new BulkEditColumnKey(BulkEditColumn.Cost, null);
            foreach (var row in set.Rows)
                cost[row.ProductUid] = row.Values.TryGetValue(costColumn, out var value) ? value.Money : null;
        }
        foreach (var group in pending.GroupBy(each => each.Reason))
        {
            // Names are made distinct before taking three, so two lines for one product take up
            // one slot.
            var products = group.Select(each => grid.ProductName(each.ProductUid)).Distinct().Take(3).ToArray();
            // When a reason touches more products than the three names shown, an ellipsis follows.
            // For example, five products give three names then ", …".
            var also = group.Select(each => each.ProductUid).Distinct().Count() > products.Length ? ", …" : string.Empty;
            var what = localiser.Text(BulkEditPageStringKeys.ReviewAdjustmentRow, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["reason"] = grid.ReasonTitle(group.Key),
                ["products"] = string.Join(", ", products) + also,
            });
            var how = hasCost
                ? SignedMoney(group, cost)
                : localiser.Plural(
                    BulkEditPageStringKeys.ReviewAdjustmentLines,
                    group.Count(),
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = formatter.Count(group.Count()) });
            rows.Add(new BulkEditAdjustmentRow(what, how));
        }
        Adjustments.ReplaceAll(rows);
        Notify(nameof(HasAdjustments));
        Notify(nameof(NoAdjustments));
    }

    /// <summary>What a group of stock lines is worth between them at cost, signed.</summary>
    private string SignedMoney(IEnumerable<BulkEditStockChange> group, Dictionary<Guid, Money?> cost)
    {
        decimal total = 0;
        foreach (var change in group)
            if (cost.TryGetValue(change.ProductUid, out var price) && price is { } money)
                total += change.Delta.ToDecimal() * money.ToDecimal();
        var magnitude = Money.FromDecimal(Math.Abs(total), grid.Currency);
        // Zero gets a plus sign.
        return (total < 0 ? "−" : "+") + formatter.AmountPlain(magnitude);
    }

    /// <summary>Raises PropertyChanged, including the empty name for a whole-model change.</summary>
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
