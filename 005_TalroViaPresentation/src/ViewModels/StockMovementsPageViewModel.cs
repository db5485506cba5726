using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;
using TrackingKind = TalroVia.Presentation.Views.TrackingKind;
namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One product's movement history: opening balance, every movement in the range, closing balance.
///
/// <para>The history is paged because it has no cap. The page carries the totals that exist once per
/// range rather than once per row: the opening, the reconciliation between the two edges, and the
/// row count. A client could count the rows it had received; it cannot count the ones it has not.</para>
/// </summary>
public sealed class StockMovementsPageViewModel : LocalisedViewModel
{
    /// <summary>Rows a page fetches and shows — the same row shape as the on-hand list.</summary>
    public const int PageSize = 25;

    private readonly ViewProductMovementsOperation movements;
    private readonly Func<UserActor?> actor;
    private readonly StockPageLinks links;
    private readonly IReadOnlyList<(Guid? Uid, string Name)> locationSource;
    private readonly PackStockReader? packStock;

    // Unit language of the open product's section; resolved on each load.
    private PackStockLabels packLabels;
    private ProductMovementsView? last;
    private int pageIndex;
    private bool oldestFirst;
    private StockFilterChoice selectedReason = null!;
    private StockFilterChoice? selectedLocation;
    private bool reconciling;
    private string refusal = string.Empty;
    private Guid? locationUid;
    private MovementReason? reason;
    private int loadGeneration;

    /// <param name="movements">The single history query operation.</param>
    /// <param name="actor">Resolves the acting subject; the session owns it.</param>
    /// <param name="links">Navigation toward adjust, and per-source outward links.</param>
    /// <param name="locationSource">The warehouse options; empty where locations are not tracked.</param>
    /// <param name="packStock">Unit language of the product's own section; may be absent.</param>
    public StockMovementsPageViewModel(
        ViewProductMovementsOperation movements,
        Func<UserActor?> actor,
        StockPageLinks links,
        IReadOnlyList<(Guid? Uid, string Name)> locationSource,
        ILocaliser localiser,
        IValueFormatter formatter,
        DurationPickerViewModel duration,
        Guid productUid,
        string productName,
        string sku,
        TrackingKind tracking,
        PackStockReader? packStock = null,
        Guid? startLocation = null)
    {
        this.movements = movements;
        this.actor = actor;
        this.links = links;
        this.locationSource = locationSource;
        this.packStock = packStock;
        Localiser = localiser;
        Formatter = formatter;
        packLabels = PackStockLabels.Plain(formatter);
        locationUid = startLocation;
        Duration = BindDuration(duration);
        ProductUid = productUid;
        ProductName = productName;
        Sku = sku;
        Tracking = tracking;

        Reasons = new ObservableCollection<StockFilterChoice>();
        Locations = new ObservableCollection<StockFilterChoice>();
        Rows = new BatchCollection<StockMovementLineViewModel>();
        Terms = Array.Empty<ReconciliationTerm>();
        TableChrome = TableChromeText.From(localiser, formatter);
        // Fills the labels and the filter choices before any load. With no result yet, the terms
        // and rows stay empty.
        Resolve();
    }

    /// <summary>Takes the period picker and reads the history again from its first page whenever a period is applied.</summary>
    private DurationPickerViewModel BindDuration(DurationPickerViewModel duration)
    {
        ArgumentNullException.ThrowIfNull(duration);
        duration.Applied += (_, _) =>
        {
            pageIndex = 0;
            _ = LoadAsync();
        };
        return duration;
    }

    /// <summary>Resolves display text.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Business-local, particular-purpose formatting.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>Selected product identity; immutable for this page.</summary>
    public Guid ProductUid { get; }

    /// <summary>Printed product name.</summary>
    public string ProductName { get; }

    /// <summary>Printed product SKU.</summary>
    public string Sku { get; }

    /// <summary>Product tracking class for row action visibility.</summary>
    public TrackingKind Tracking { get; }

    /// <summary>Lexicon label for product tracking.</summary>
    public string TrackingText { get; private set; } = string.Empty;

    /// <summary>Selected start/end period.</summary>
    public DurationPickerViewModel Duration { get; }

    /// <summary>Back-affordance text.</summary>
    public string BackText { get; private set; } = string.Empty;

    /// <summary>Esc accelerator shown for Back.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>Open-product button label.</summary>
    public string OpenProductLabel { get; private set; } = string.Empty;

    /// <summary>Adjust-stock button label.</summary>
    public string AdjustLabel { get; private set; } = string.Empty;

    /// <summary>Catalogue is reachable.</summary>
    public bool CanOpenProduct => links.CanReach(NavigationDestination.Products);

    /// <summary>Adjust-stock is reachable under the current actor.</summary>
    public bool CanAdjust => links.CanReach(NavigationDestination.StockAdjustments);

    /// <summary>Reason-filter label.</summary>
    public string ReasonName { get; private set; } = string.Empty;

    /// <summary>Reason choices, with the all-reasons sentinel first.</summary>
    public ObservableCollection<StockFilterChoice> Reasons { get; }

    /// <summary>Selected reason filter.</summary>
    public StockFilterChoice SelectedReason
    {
        get => selectedReason;
        set
        {
            // Skip while ReconcileFilters rebuilds the choices, so the binding echoing a value
            // back cannot start a load. The equality check stops re-selecting the current choice
            // from reloading.
            if (value is null || reconciling || Equals(value, selectedReason))
                return;
            selectedReason = value;
            // An empty key is the all-reasons choice and clears the filter. Any other key is the
            // reason's integer value, written with the invariant culture in ReconcileFilters.
            reason = value.Key.Length == 0
                ? null
                : (MovementReason)int.Parse(value.Key, CultureInfo.InvariantCulture);
            // A new filter changes how many rows there are, so start again from the first page.
            pageIndex = 0;
            _ = LoadAsync();
        }
    }

    /// <summary>Location-filter label.</summary>
    public string LocationName { get; private set; } = string.Empty;

    /// <summary>False where locations are not tracked; the filter is not shown.</summary>
    public bool ShowsLocations => locationSource.Count > 0;

    /// <summary>Location choices, with every-location first.</summary>
    public ObservableCollection<StockFilterChoice> Locations { get; }

    /// <summary>Selected location filter.</summary>
    public StockFilterChoice? SelectedLocation
    {
        get => selectedLocation;
        set
        {
            if (value is null || reconciling || Equals(value, selectedLocation))
                return;
            selectedLocation = value;
            // An empty key means every location. Any other key must be the text of a Guid, as
            // built from locationSource.
            locationUid = value.Key.Length == 0 ? null : Guid.Parse(value.Key);
            // Back to the first page, because the old index may be past the end of the filtered
            // rows.
            pageIndex = 0;
            _ = LoadAsync();
        }
    }

    /// <summary>The reconciliation from the opening balance to the closing balance.</summary>
    public IReadOnlyList<ReconciliationTerm> Terms { get; private set; }

    /// <summary>Rows on this page.</summary>
    public BatchCollection<StockMovementLineViewModel> Rows { get; }

    /// <summary>Table grid accessibility chrome.</summary>
    public TableChromeText TableChrome { get; private set; } = null!;

    /// <summary>The page shown; setting it loads that page.</summary>
    public int PageIndex
    {
        get => pageIndex;
        set
        {
            // Keeps the index inside the pages that exist. With 60 rows and 25 per page there are
            // 3 pages, so asking for 5 gives 2. With no result loaded, every value becomes 0.
            var clamped = Math.Clamp(value, 0, PageCount == 0 ? 0 : PageCount - 1);
            // An unchanged index does not reload.
            if (clamped == pageIndex)
                return;
            pageIndex = clamped;
            _ = LoadAsync();
        }
    }

    /// <summary>Re-orders by the occurred moment, either order; the clock is the one already searched on.</summary>
    public Task SortByWhenAsync(bool newestFirst)
    {
        // Sorting reorders the whole range, so the current page no longer holds the same rows;
        // restart at the first.
        oldestFirst = !newestFirst;
        pageIndex = 0;
        return LoadAsync();
    }

    /// <summary>Pages available.</summary>
    public int PageCount => last is null ? 0 : (int)Math.Ceiling(last.TotalRows / (double)PageSize);

    /// <summary>Rows in the range, not on this page.</summary>
    public int TotalRows => last?.TotalRows ?? 0;

    /// <summary>Says the range simply has none.</summary>
    public string EmptyText { get; private set; } = string.Empty;

    /// <summary>Why nothing could be shown; empty when a page is.</summary>
    public string Refusal => refusal;

    /// <summary>True when the history could not be shown.</summary>
    public bool IsRefused => refusal.Length > 0;

    /// <summary>When column heading.</summary>
    public string ColumnWhen { get; private set; } = string.Empty;

    /// <summary>Why-column heading.</summary>
    public string ColumnReason { get; private set; } = string.Empty;

    /// <summary>Document column heading.</summary>
    public string ColumnDocument { get; private set; } = string.Empty;

    /// <summary>User column heading.</summary>
    public string ColumnBy { get; private set; } = string.Empty;

    /// <summary>Change column heading.</summary>
    public string ColumnChange { get; private set; } = string.Empty;

    /// <summary>Balance column heading.</summary>
    public string ColumnBalance { get; private set; } = string.Empty;

    /// <summary>Note column heading.</summary>
    public string ColumnNote { get; private set; } = string.Empty;

    /// <summary>Fired for back-to-stock; the shell owns navigation.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Loads the current page, the reconciliation and both filter sources, together.</summary>
    /// <param name="cancellationToken">Cancels the aggregate work.</param>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        var generation = ++loadGeneration;
        // With no acting subject, nothing is queried and the page shows the refusal.
        var current = actor();
        if (current is null)
        {
            refusal = Localiser.Text(StockOnHandStringKeys.Refused);
            Clear();
            return;
        }

        var range = Duration.Selection.Range;
        var outcome = await movements.InvokeAsync(current,
            new ProductMovementsRequest
            {
                ProductUid = ProductUid,
                LocationUid = locationUid,
                From = range.From,
                To = range.To,
                Reason = reason,
                PageIndex = pageIndex,
                PageSize = PageSize,
                OldestFirst = oldestFirst,
            },
            cancellationToken);

        if (generation != loadGeneration)
            return;

        // A guard verdict other than Proceed, or a missing result, empties the page and keeps only
        // the refusal text.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
        {
            refusal = StockOnHandViewModel.RefusalFor(outcome.Verdict, Localiser);
            Clear();
            return;
        }

        var closing = outcome.Result.Reconciliation.Closing;
        // An unspecified closing balance is treated as the product not being found, not as a zero
        // balance.
        if (!closing.IsSpecified)
        {
            refusal = Localiser.Text(StockOnHandStringKeys.MovementsNotFound);
            Clear();
            return;
        }

        // The pack read runs off the UI thread. ConfigureAwait(true) resumes on the captured
        // context, so the bound collections below are changed on the thread that created them.
        var pack = packStock is null
            ? PackStockView.None
            : await Task.Run(() => packStock.Read([ProductUid]), cancellationToken).ConfigureAwait(true);

        if (generation != loadGeneration)
            return;

        // The refusal is cleared before Refresh, so IsRefused is already false when the view
        // re-reads the page.
        refusal = string.Empty;
        // The page result and the pack labels are replaced together, so rows are never built with
        // labels from another load.
        last = outcome.Result;
        packLabels = new PackStockLabels(pack, Formatter);
        Refresh();
    }

    /// <summary>Back to the on-hand list.</summary>
    public void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Opens the catalogue, where the product is edited; a no-op where it is unreachable.</summary>
    public void OpenProduct()
    {
        if (CanOpenProduct)
            links.OpenProduct(ProductUid);
    }

    /// <summary>Opens stock adjustment for this product; a no-op where it is unreachable.</summary>
    public void Adjust()
    {
        if (CanAdjust)
            links.Route(StockIntent.Adjust(ProductUid));
    }

    /// <summary>Opens the document behind a row; a no-op where that is not possible.</summary>
    /// <param name="line">The activated row.</param>
    public void OpenDocument(StockMovementLineViewModel line)
    {
        // A null row is a caller error, while a row that cannot be opened is quietly ignored.
        ArgumentNullException.ThrowIfNull(line);
        if (line.CanOpenDocument)
            StockDocumentLinks.Open(links, line.SourceType, line.SourceUid);
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        // Rebuilt on each resolve, so a language change also reaches the table's accessible text.
        TableChrome = TableChromeText.From(Localiser, Formatter);

        BackText = Localiser.Text(StockOnHandStringKeys.Title);
        EscapeKey = Localiser.Text(StockOnHandStringKeys.KeyEscape);
        OpenProductLabel = Localiser.Text(StockOnHandStringKeys.OpenProduct);
        AdjustLabel = Localiser.Text(StockOnHandStringKeys.AdjustProduct);
        ReasonName = Localiser.Text(StockOnHandStringKeys.ReasonName);
        LocationName = Localiser.Text(StockOnHandStringKeys.LocationName);
        ColumnWhen = Localiser.Text(StockOnHandStringKeys.ColumnWhen);
        ColumnReason = Localiser.Text(StockOnHandStringKeys.ColumnReason);
        ColumnDocument = Localiser.Text(StockOnHandStringKeys.ColumnDocument);
        ColumnBy = Localiser.Text(StockOnHandStringKeys.ColumnBy);
        ColumnChange = Localiser.Text(StockOnHandStringKeys.ColumnChange);
        ColumnBalance = Localiser.Text(StockOnHandStringKeys.ColumnBalance);
        ColumnNote = Localiser.Text(StockOnHandStringKeys.ColumnNote);
        TrackingText = StockOnHandViewModel.TrackingTextOf(Tracking, Localiser);
        ReconcileFilters();
        ReconcileTerms();
        ReconcileRows();
        // When a reason filter is active, the empty message names that reason, so an empty result
        // reads as none of that kind, not none at all.
        EmptyText = reason is { } current
            ? Localiser.Text(StockOnHandStringKeys.MovementsEmptyReason, new Dictionary<string, string>(StringComparer.Ordinal) { ["reason"] = ReasonText(current) })
            : Localiser.Text(StockOnHandStringKeys.MovementsEmpty);
    }
    private void ReconcileFilters()
    {
        // Assigning the backing fields and clearing the collections can make the view push a
        // selection back. The flag keeps those pushes from reloading.
        reconciling = true;
        try
        {
            Reasons.Clear();
            // The sentinel goes first with an empty key, the same key the setter reads as no
            // filter.
            Reasons.Add(new StockFilterChoice(string.Empty, Localiser.Text(StockOnHandStringKeys.ReasonAll)));
            foreach (var each in MovementReasons.All)
                Reasons.Add(new StockFilterChoice(((int)each).ToString(CultureInfo.InvariantCulture), ReasonText(each)));
            var reasonKey = reason is { } held ? ((int)held).ToString(CultureInfo.InvariantCulture) : string.Empty;
            // First throws when nothing matches. This relies on every held reason being one of
            // MovementReasons.All, or null for the sentinel.
            selectedReason = Reasons.First(choice => choice.Key == reasonKey);

            Locations.Clear();
            if (ShowsLocations)
            {
                foreach (var source in locationSource)
                    Locations.Add(new StockFilterChoice(source.Uid?.ToString() ?? string.Empty, source.Name));
                var locationKey = locationUid?.ToString() ?? string.Empty;
                // A held location missing from the options falls back to the first option. That
                // option stands for every location where the source lists one.
                selectedLocation = Locations.FirstOrDefault(choice => choice.Key == locationKey) ?? Locations[0];
            }
        }
        finally
        {
            reconciling = false;
        }

        // Notified only after the flag drops, since the fields were set directly and the view
        // still holds the old choices.
        Notify(nameof(SelectedReason));
        Notify(nameof(SelectedLocation));
    }

    private void ReconcileTerms()
    {
        if (last is null)
        {
            // With no result, the reconciliation is empty rather than showing zero balances.
            Terms = Array.Empty<ReconciliationTerm>();
            return;
        }

        var reconciliation = last.Reconciliation;
        var range = Duration.Selection.Range;

        // Opening and closing are dated with the selected range's edges, so they describe the
        // range searched on, not the rows on this page.
        List<ReconciliationTerm> terms =
        [
            new(
                Localiser.Text(StockOnHandStringKeys.TermOpening,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.BusinessDate(range.From) }),
                Formatter.Quantity(reconciliation.Opening),
                ReconciliationOperator.None),
            Term(StockOnHandStringKeys.TermReceived, reconciliation.Received),
            Term(StockOnHandStringKeys.TermSold, reconciliation.Sold),
            Term(StockOnHandStringKeys.TermReturned, reconciliation.Returned),
        ];
        // Transfers appear only when they moved something. Received, sold, returned and adjusted
        // always show, even at zero.
        if (!reconciliation.Transferred.IsZero)
            terms.Add(Term(StockOnHandStringKeys.TermTransferred, reconciliation.Transferred));
        terms.Add(Term(StockOnHandStringKeys.TermAdjusted, reconciliation.Adjusted));
        // The closing term carries the Equals operator, so the list reads as a sum: opening, then
        // signed terms, equals closing.
        terms.Add(new ReconciliationTerm(
            Localiser.Text(StockOnHandStringKeys.TermClosing,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = Formatter.BusinessDate(range.To) }),
            Formatter.Quantity(reconciliation.Closing),
            ReconciliationOperator.Equals));
        Terms = terms;
    }

    /// <summary>
    /// The figure is shown as a magnitude, with its sign moved to the operator. A change of −5
    /// shows as Minus and 5, and +3 as Plus and 3.
    /// </summary>
    private ReconciliationTerm Term(ResourceKey label, Quantity value) =>
        new(Localiser.Text(label), Formatter.Quantity(value.IsNegative ? -value : value),
            value.IsNegative ? ReconciliationOperator.Minus : ReconciliationOperator.Plus);

    private void ReconcileRows()
    {
        List<StockMovementLineViewModel> lines = [];
        if (last is null)
        {
            Rows.ReplaceAll(lines);
            return;
        }

        // Resolved once per rebuild, not once per row.
        var nothing = Localiser.Text(StockOnHandStringKeys.Nothing);
        foreach (var row in last.Rows)
        {
            var change = row.Change;
            // Zero is its own sign, so a zero change is not styled as an increase.
            var sign = change.IsZero ? QuantitySign.Zero : change.IsNegative ? QuantitySign.Decrease : QuantitySign.Increase;
            // A row with no document number shows the Nothing text and is never openable.
            // Otherwise it is openable only where its source list is reachable.
            lines.Add(new StockMovementLineViewModel(
                Formatter.DateAndTime(row.OccurredAt),
                ReasonText(row.Reason),
                row.DocumentNumber.Length > 0 ? row.DocumentNumber : nothing,
                row.DocumentNumber.Length > 0 && StockDocumentLinks.CanOpen(links, row.SourceType),
                row.UserName,
                StockOnHandViewModel.SignedText(Formatter, change),
                change.Unit.Code,
                sign,
                Formatter.Quantity(row.Balance),
                row.Note,
                row.SourceType,
                row.SourceUid,
                packLabels.SecondaryOf(ProductUid, row.Balance),
                SignedPackText.Of(packLabels, ProductUid, change),
                row.OccurredAt));
        }

        Rows.ReplaceAll(lines);
    }

    private string ReasonText(MovementReason each) => Localiser.Text(ResourceKey.For(MovementReasons.ResourceKeyOf(each)));

    private void Clear()
    {
        // Dropping the result makes PageCount and TotalRows zero, and makes the reconciliation and
        // rows rebuild as empty.
        last = null;
        Rows.Clear();
        Terms = Array.Empty<ReconciliationTerm>();
        Refresh();
    }

    private void OnDurationChanged(object? sender, DurationSelection selection)
    {
        // A new period changes the rows and the balances, so paging restarts and everything
        // reloads.
        pageIndex = 0;
        _ = LoadAsync();
    }
}

/// <summary>Where each source document of a movement row opens.</summary>
internal static class StockDocumentLinks
{
    /// <summary>True where the row can be opened at all.</summary>
    /// <param name="links">Destination router.</param>
    /// <param name="type">The movement's source type.</param>
    internal static bool CanOpen(StockPageLinks links, StockSourceType type) => type switch
    {
        StockSourceType.Sale => links.CanReach(NavigationDestination.SalesHistory),
        StockSourceType.Adjustment => links.CanReach(NavigationDestination.StockAdjustments),
        StockSourceType.Transfer => links.CanReach(NavigationDestination.StockTransfers),
        StockSourceType.Count => links.CanReach(NavigationDestination.StockCounts),
        _ => false,
    };
    /// <summary>Opens the document; a no-op off the list it belongs in or where unknown.</summary>
    /// <param name="links">Destination router.</param>
    /// <param name="type">The movement's source type.</param>
    /// <param name="uid">The source document's identity.</param>
    internal static bool Open(StockPageLinks links, StockSourceType type, System.Guid uid) => type switch
    {
        StockSourceType.Sale => links.OpenSale(uid),
        StockSourceType.Adjustment => links.Route(StockIntent.Adjustment(uid)),
        StockSourceType.Transfer => links.Route(StockIntent.Transfer(uid)),
        StockSourceType.Count => links.Route(StockIntent.Count(uid)),
        _ => false,
    };
}
