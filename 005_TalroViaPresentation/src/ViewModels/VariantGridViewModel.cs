/*
 * Loads one parent product's variants, with their stock on hand and, where allowed, their reorder
 * levels, into editable rows, then sends every changed row to the save operation in one request
 * and posts typed stock changes as one adjustment. A load must come first: it sets the parent that
 * saving needs, and it clears the staged barcodes. After an unreadable figure or a refused save,
 * the typed rows are kept against the parent, and the next load of that parent lays them back over
 * the fresh figures. The showing flag stops rows being built during a load from counting as edits.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Features.Variants;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The variants of one parent product as an editable grid: price, cost, lowest price, SKU, levels
/// and barcode per size, saved together through <see cref="SaveVariantGridOperation"/>, and a stock
/// adjustment column posted through <see cref="CreateAdjustmentOperation"/>.
/// </summary>
[EditionFeature(Feature.Variants)]
public sealed class VariantGridViewModel : LocalisedViewModel
{
    /// <summary>
    /// The invariant culture is used with thousands separators allowed, so "1,000" reads as 1000.
    /// No sign is allowed, so "-5" or "+5" fails to parse and the box counts as unreadable.
    /// </summary>
    private const NumberStyles FigureStyles =
        NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
        NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly SaveVariantGridOperation save;
    private readonly IProductStore products;
    private readonly IVariantStore variants;
    private readonly InventoryQueries inventory;
    private readonly CounterStockReader stock;
    private readonly CreateAdjustmentOperation adjustments;
    private readonly IPermissionSet permissions;
    private readonly IActorSource actors;
    private readonly IUnitStore units;
    private readonly Func<Guid?> location;
    private readonly IWriteOwnershipQuery? ownership;
    private readonly INotifier notifier;
    /// <summary>
    /// These are the variant uids marked to get a barcode at the next save. Every load clears them,
    /// so marks never carry over to another parent.
    /// </summary>
    private readonly HashSet<Guid> staged = [];
    /// <summary>
    /// The words are kept so that rows built by later loads get them too, not only the rows on show
    /// now.
    /// </summary>
    private VariantTabWords? words;
    /// <summary>
    /// This is set only by a load. While it is null, SaveConfirmedAsync does nothing.
    /// </summary>
    private Guid? parent;
    /// <summary>
    /// This is true only while a load builds rows, so the row callbacks that fire as cells are
    /// filled are ignored by Edited.
    /// </summary>
    private bool showing;
    /// <summary>
    /// These are the rows typed but not written, after an unreadable figure or a refused save, tied
    /// to the parent they belong to. The next load takes them only if it is for the same parent,
    /// and clears this either way.
    /// </summary>
    private (Guid Parent, VariantGridRowViewModel[] Rows)? kept;

    public VariantGridViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        SaveVariantGridOperation save,
        IProductStore products,
        IVariantStore variants,
        InventoryQueries inventory,
        CounterStockReader stock,
        CreateAdjustmentOperation adjustments,
        IPermissionSet permissions,
        IActorSource actors,
        IUnitStore units,
        Func<Guid?> location,
        IWriteOwnershipQuery? ownership = null,
        INotifier? notifier = null)
    {
        this.localiser = localiser ?? throw new ArgumentNullException(nameof(localiser));
        this.formatter = formatter ?? throw new ArgumentNullException(nameof(formatter));
        this.save = save ?? throw new ArgumentNullException(nameof(save));
        this.products = products ?? throw new ArgumentNullException(nameof(products));
        this.variants = variants ?? throw new ArgumentNullException(nameof(variants));
        this.inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
        this.stock = stock ?? throw new ArgumentNullException(nameof(stock));
        this.adjustments = adjustments ?? throw new ArgumentNullException(nameof(adjustments));
        this.permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        this.actors = actors ?? throw new ArgumentNullException(nameof(actors));
        this.units = units ?? throw new ArgumentNullException(nameof(units));
        this.location = location ?? throw new ArgumentNullException(nameof(location));
        this.ownership = ownership;
        // Warnings can always be sent without a null check. When no notifier is given, they go
        // nowhere.
        this.notifier = notifier ?? NullNotifier.Instance;
        // Rows is still empty at this point, so only the heading, empty and save texts are filled
        // in.
        Resolve();
    }

    /// <summary>Raised when a figure in any row is typed.</summary>
    public event EventHandler? RowEdited;

    /// <summary>Raised after the rows were read again.</summary>
    public event EventHandler? RowsReloaded;

    /// <summary>One row per variant of the parent, archived ones last.</summary>
    public ObservableCollection<VariantGridRowViewModel> Rows { get; } = [];

    /// <summary>Whether the person may see the purchase cost.</summary>
    public bool ShowsCost => permissions.Has(Permissions.ProductViewCost);

    /// <summary>Whether the reorder levels show: a stock location is known and the person may set them.</summary>
    public bool ShowsLevels => location() is not null && permissions.Has(Permissions.InventoryReplenishmentManage);

    /// <summary>How many active sizes carry no barcode and have none staged.</summary>
    public int WithoutBarcodeCount => Rows.Count(row => !row.IsArchived && row.ShowsNoBarcode);

    /// <summary>The sizes staged to be given a barcode at the next save.</summary>
    public IReadOnlyCollection<Guid> StagedBarcodes => staged;

    /// <summary>The barcodes typed over what each size loaded with.</summary>
    public IReadOnlyList<(Guid Variant, string Name, string Held, string Typed)> BarcodeEdits =>
        [.. Rows.Where(row => row.HasBarcodeChanged)
            .Select(row => (row.Uid, row.Name, row.LoadedBarcode, row.BarcodeText.Trim()))];

    /// <summary>Whether any row differs from what it loaded.</summary>
    public bool HasEdits => Rows.Any(row => row.HasChanged);

    /// <summary>The guard's answer to the last save, or null before any.</summary>
    public GuardVerdict? LastVerdict { get; private set; }

    /// <summary>What the last save did.</summary>
    public VariantGridOutcome LastResult { get; private set; } = VariantGridOutcome.Nothing;

    /// <summary>What the last save or load said, or empty.</summary>
    public string Status { get; private set; } = string.Empty;

    public string Heading { get; private set; } = string.Empty;

    public string EmptyText { get; private set; } = string.Empty;

    public string SaveText { get; private set; } = string.Empty;

    /// <summary>Hands the rows the variants tab's words.</summary>
    public void SetRowWords(VariantTabWords rowWords)
    {
        // The words are stored first, so rows built later get them as well as the rows refreshed
        // below.
        words = rowWords ?? throw new ArgumentNullException(nameof(rowWords));
        foreach (var row in Rows)
        {
            row.SetWords(rowWords);
        }
    }

    /// <summary>Reads the parent's variants into the grid.</summary>
    public void Load(Guid parentUid)
    {
        // Everything is read on the calling thread, including the levels query, which is waited on
        // until it finishes.
        var read = ReadRows(parentUid);
        Show(parentUid, read.Variants, read.Stock, read.Levels);
    }

    /// <summary>Reads the parent's variants off the UI thread, dropping the result when a newer load began.</summary>
    public async Task LoadAsync(Guid parentUid, Func<bool>? isCurrent = null)
    {
        // The read runs on the thread pool. ConfigureAwait(true) resumes on the captured context,
        // so Show changes Rows there.
        var read = await Task.Run(() => ReadRows(parentUid)).ConfigureAwait(true);
        // When a newer load has started, this result is dropped without touching Rows, Status or
        // kept.
        if (isCurrent is not null && !isCurrent())
        {
            return;
        }

        Show(parentUid, read.Variants, read.Stock, read.Levels);
    }

    /// <summary>
    /// Reads the variants a generation just made and puts in the figures the variants tab took for
    /// them, keyed by each variant's key, then saves them.
    /// </summary>
    public async Task StartNewVariantsAtLevelsAsync(
        Guid parentUid, IReadOnlyDictionary<string, NewVariantStart> levels, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(levels);
        // Rows whose VariantKey is missing from levels keep their loaded figures. Cost and lowest
        // price are put in only when cost shows, and levels only when levels show.
        Load(parentUid);
        var any = false;
        foreach (var row in Rows)
        {
            if (!levels.TryGetValue(row.Variant.VariantKey, out var start))
            {
                continue;
            }

            any = true;
            if (start.Price is { Length: > 0 } price) row.Price = price;
            if (ShowsCost && start.Cost is { Length: > 0 } cost) row.Cost = cost;
            if (ShowsCost && start.MinPrice is { Length: > 0 } minPrice) row.MinPrice = minPrice;
            if (ShowsLevels)
            {
                row.Minimum = start.Minimum;
                row.ReorderPoint = start.ReorderPoint;
                row.ReorderQuantity = start.ReorderQuantity;
            }
        }

        // Nothing is saved when no row matched or when every matched row still equals what it
        // loaded.
        if (any && HasEdits)
        {
            await SaveConfirmedAsync(cancellationToken).ConfigureAwait(true);
            // A refused row is named; every typed row stays as typed to be corrected and saved again.
            if (LastVerdict != GuardVerdict.Executed || LastResult.Refusals.Count > 0) notifier.Warning(Status);
        }
    }

    /// <summary>Shows each size's barcode, what else it carries, and whether one may be typed.</summary>
    public void ApplyBarcodes(IReadOnlyDictionary<Guid, (string Barcode, int ExtraCount)> own, bool canWrite)
    {
        ArgumentNullException.ThrowIfNull(own);
        foreach (var row in Rows)
        {
            // A size missing from the map shows no barcode and zero extras. An archived row can
            // never be typed into, whatever canWrite says.
            var (code, extra) = own.TryGetValue(row.Uid, out var held) ? held : (string.Empty, 0);
            row.SetBarcode(code, extra, canWrite && !row.IsArchived);
        }

        Notify(nameof(WithoutBarcodeCount));
    }

    /// <summary>Stages one size to be given a barcode at save.</summary>
    public void StageBarcode(Guid rowUid)
    {
        var row = Rows.FirstOrDefault(candidate => candidate.Uid == rowUid);
        // Nothing happens for an unknown uid, a row that cannot be given a barcode, or a uid
        // already staged, so marking twice raises Edited only once.
        if (row is null || !row.ShowsGiveBarcode || !staged.Add(rowUid))
        {
            return;
        }

        row.SetBarcodeStaged(true);
        Edited();
    }

    /// <summary>Stages every active size without a barcode.</summary>
    public void StageAllMissingBarcodes()
    {
        // The candidates are copied to a list before any row is marked. Edited is raised once,
        // even when no row was staged.
        foreach (var row in Rows.Where(row => row.ShowsGiveBarcode).ToList())
        {
            staged.Add(row.Uid);
            row.SetBarcodeStaged(true);
        }

        Edited();
    }

    /// <summary>Drops every staged barcode, once they were given.</summary>
    public void ClearStagedBarcodes()
    {
        foreach (var row in Rows.Where(row => staged.Contains(row.Uid)))
        {
            row.SetBarcodeStaged(false);
        }

        // Rows are unmarked before the set is emptied, because the loop's filter reads the set.
        staged.Clear();
        Notify(nameof(WithoutBarcodeCount));
    }

    /// <summary>Puts the same figures into the given rows; a null figure leaves that column alone.</summary>
    public void SetCells(IEnumerable<VariantGridRowViewModel> rows, string? price, string? minPrice, string? cost)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Archived rows are skipped. An empty string clears a column, while null leaves it alone.
        // Cost and lowest price are set only when cost shows.
        foreach (var row in rows.Where(row => !row.IsArchived))
        {
            if (price is not null) row.Price = price;
            if (ShowsCost && minPrice is not null) row.MinPrice = minPrice;
            if (ShowsCost && cost is not null) row.Cost = cost;
        }
    }

    /// <summary>
    /// Copies the first selected row's price, lowest price, cost and levels into the other selected
    /// rows. False when fewer than two active rows are selected.
    /// </summary>
    public bool FillDown()
    {
        // The source is the first selected active row in grid order, not the first one clicked.
        // For example, if rows 2 and 4 are selected, row 2's figures go into row 4.
        var selected = Rows.Where(row => row.IsSelected && !row.IsArchived).ToList();
        if (selected.Count < 2)
        {
            return false;
        }

        var source = selected[0];
        foreach (var row in selected.Skip(1))
        {
            row.Price = source.Price;
            if (ShowsCost)
            {
                row.MinPrice = source.MinPrice;
                row.Cost = source.Cost;
            }

            if (ShowsLevels)
            {
                row.Minimum = source.Minimum;
                row.ReorderPoint = source.ReorderPoint;
                row.ReorderQuantity = source.ReorderQuantity;
            }
        }

        return true;
    }

    /// <summary>Saves every changed row in one go. Refused rows stay as typed.</summary>
    public async Task SaveConfirmedAsync(CancellationToken cancellationToken = default)
    {
        // Without a prior load there is no parent, so nothing is sent and LastResult stays as it
        // was.
        if (parent is not { } parentUid)
        {
            return;
        }

        var edits = new List<VariantGridEdit>();
        // An archived row is never sent, even when it differs from what it loaded.
        foreach (var row in Rows.Where(row => row.HasChanged && !row.IsArchived))
        {
            if (!TryEdit(row, out var edit))
            {
                // Nothing is saved: the row and the box that does not read are named, and the typed rows
                // outlive the reload that follows.
                var currency = formatter.Profile.Currency;
                // The money boxes are tested again in order to name the first unreadable one. For
                // example, if price reads and cost is "abc", cost is named. When all three read,
                // the failure lay in the levels or the size's unit.
                var problem = !TryMoney(row.Price, currency, out _) ? ProductsStringKeys.RefusedPriceUnreadable
                    : !TryMoney(row.Cost, currency, out _) ? ProductsStringKeys.RefusedCostUnreadable
                    : !TryMoney(row.MinPrice, currency, out _) ? ProductsStringKeys.RefusedMinPriceUnreadable
                    : ProductsStringKeys.RefusedLevelUnreadable;
                Status = localiser.Text(VariantGridStringKeys.Unreadable, new Dictionary<string, string>(StringComparer.Ordinal)
                    { ["name"] = row.Name, ["problem"] = localiser.Text(problem) });
                Notify(nameof(Status));
                // Every changed row is kept, and the outcome records this row as refused, so
                // callers that test Refusals.Count see that nothing was saved.
                kept = (parentUid, [.. Rows.Where(typed => typed.HasChanged)]);
                LastVerdict = GuardVerdict.Executed;
                LastResult = new VariantGridOutcome(0, 0, [], [new VariantGridRefusal(row.Uid, row.Name, VariantGridRefusalReason.UnknownProduct)]);
                return;
            }

            edits.Add(edit);
        }

        // When nothing differs, the result is Nothing and Status keeps its last text.
        if (edits.Count == 0)
        {
            LastVerdict = GuardVerdict.Executed;
            LastResult = VariantGridOutcome.Nothing;
            return;
        }

        var who = actors.BeginActionAs();
        // With no known location, Guid.Empty is sent as the location.
        var outcome = await save.InvokeAsync(
            who, new SaveVariantGridRequest(parentUid, edits, location() ?? Guid.Empty), cancellationToken).ConfigureAwait(true);
        LastVerdict = outcome.Verdict;
        // On a guard refusal the rows keep their typed text in place, but kept is not set, so a
        // reload shows the stored figures.
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            LastResult = VariantGridOutcome.Nothing;
            Status = SerialRefusals.For(outcome.Verdict, localiser, ownership);
            Notify(nameof(Status));
            return;
        }

        LastResult = outcome.Result;
        // Each refusal gets its own line in Status, built by RefusalText.
        Status = outcome.Result.Refusals.Count == 0
            ? localiser.Text(VariantGridStringKeys.Saved)
            : string.Join(Environment.NewLine, outcome.Result.Refusals.Select(RefusalText));
        Notify(nameof(Status));
        // The save is all or nothing: saved rows take their new figures as loaded, and after a
        // refusal no row was written, so every row keeps what was typed.
        var refused = outcome.Result.Refusals.Count > 0;
        // After a refusal every changed row is kept. After a full save, kept is set to no rows for
        // this parent, so the next load restores nothing.
        kept = (parentUid, [.. Rows.Where(row => refused && row.HasChanged)]);
        foreach (var row in Rows.Where(row => row.HasChanged && !refused))
        {
            // Making the saved figures the loaded ones ends the row's changed state. Barcodes are
            // handled outside this method.
            row.LoadedPrice = row.Price;
            row.LoadedCost = row.Cost;
            row.LoadedMinPrice = row.MinPrice;
            row.LoadedSku = row.Sku;
            row.LoadedLevelCells = row.LevelCells;
        }
    }

    /// <summary>Posts the typed stock adjustments as one document at the grid's location.</summary>
    public async Task AdjustAsync(CancellationToken cancellationToken = default)
    {
        if (location() is not { } at)
        {
            return;
        }

        var lines = new List<AdjustmentLineRequest>();
        // Blank boxes are skipped. "+" is removed and NumberStyles.Number allows a leading minus,
        // so "+5" reads as 5 and "-3" as -3. A single unreadable box, or a size whose unit cannot
        // be built, stops the whole post with nothing sent.
        foreach (var row in Rows.Where(row => row.Adjustment.Trim().Length > 0))
        {
            if (!decimal.TryParse(row.Adjustment.Replace("+", string.Empty, StringComparison.Ordinal), NumberStyles.Number, CultureInfo.InvariantCulture, out var delta)
                || UnitOf(row.Variant) is not { } unit)
            {
                notifier.Warning(localiser.Text(VariantsTabStringKeys.BulkInvalid));
                return;
            }

            // A zero change is dropped rather than posted as a line.
            if (delta != 0m)
            {
                lines.Add(new AdjustmentLineRequest(row.Uid, Quantity.FromDecimal(delta, unit)));
            }
        }

        if (lines.Count == 0)
        {
            // When every typed change was zero, the boxes are simply emptied and nothing is
            // posted.
            DiscardMatrixEdits();
            return;
        }

        var outcome = await adjustments.InvokeAsync(
            actors.BeginActionAs(),
            new NewAdjustment(at, MovementReason.CountAdjustment, string.Empty, lines, ClientKey: Guid.NewGuid()),
            cancellationToken).ConfigureAwait(true);
        if (outcome.Verdict != GuardVerdict.Executed)
        {
            notifier.Warning(SerialRefusals.For(outcome.Verdict, localiser, ownership));
            return;
        }

        // When the adjustment was not applied, the typed changes stay in their boxes so they can
        // be tried again.
        if (!outcome.Result.Applied)
        {
            notifier.Warning(localiser.Text(VariantGridStringKeys.PartlySaved));
            return;
        }

        // Only the stock on hand is read again, so prices and barcodes typed and not yet saved stay in their rows.
        var onHand = stock.Read([.. Rows.Select(row => row.Variant)]);
        foreach (var row in Rows.Where(row => onHand.ContainsKey(row.Uid)))
        {
            row.OnHandQuantity = onHand[row.Uid].Available;
            row.OnHand = formatter.Quantity(onHand[row.Uid].Available);
            row.Refresh();
        }

        // The boxes are emptied only after a fully applied post.
        DiscardMatrixEdits();
    }

    /// <summary>Empties every typed adjustment.</summary>
    public void DiscardMatrixEdits()
    {
        foreach (var row in Rows)
        {
            row.Adjustment = string.Empty;
        }
    }

    protected override void Resolve()
    {
        Heading = localiser.Text(VariantGridStringKeys.Heading);
        EmptyText = localiser.Text(VariantGridStringKeys.Empty);
        SaveText = localiser.Text(VariantGridStringKeys.Save);
        // Rows re-read their texts so a language change reaches every row.
        foreach (var row in Rows)
        {
            row.Refresh();
        }
    }

    private (IReadOnlyList<Product> Variants, IReadOnlyDictionary<Guid, CounterStock> Stock, IReadOnlyDictionary<Guid, ReplenishmentLevels> Levels) ReadRows(Guid parentUid)
    {
        var found = products.VariantsOf(parentUid, true);
        // When there are no variants, the stock read is skipped.
        var onHand = found.Count == 0 ? new Dictionary<Guid, CounterStock>() : stock.Read(found);
        IReadOnlyDictionary<Guid, ReplenishmentLevels> levels = new Dictionary<Guid, ReplenishmentLevels>();
        // Levels are read only when they show and a location is known. The async query is waited
        // on until it finishes. A guard refusal leaves the levels empty, so the level boxes load
        // blank.
        if (ShowsLevels && location() is { } at && found.Count > 0)
        {
            var read = inventory.LevelsOfMany.InvokeAsync(
                actors.BeginActionAs(), new ReplenishmentManyQuery(at, [.. found.Select(each => each.Uid)]), CancellationToken.None)
                .GetAwaiter().GetResult();
            if (read.Verdict == GuardVerdict.Executed)
            {
                levels = read.Result;
            }
        }

        return (found, onHand, levels);
    }

    private void Show(
        Guid parentUid,
        IReadOnlyList<Product> found,
        IReadOnlyDictionary<Guid, CounterStock> onHand,
        IReadOnlyDictionary<Guid, ReplenishmentLevels> levels)
    {
        parent = parentUid;
        // Staged marks from the previous parent are dropped, because their uids mean nothing here.
        staged.Clear();
        // Typed rows are restored only for the same parent. kept is cleared either way, so they
        // are restored once at most.
        var typed = kept is { } refusedBefore && refusedBefore.Parent == parentUid ? refusedBefore.Rows : [];
        kept = null;
        Rows.Clear();
        // Filling a row is not an edit, so the rows' change callbacks stay quiet while they load.
        showing = true;
        // Ordering by a bool puts false first, so active variants come first. OrderBy is stable,
        // so each group keeps the store's order.
        foreach (var variant in found.OrderBy(each => each.State is not ProductState.Active))
        {
            var row = new VariantGridRowViewModel(variant, Edited)
            {
                ShowsCost = ShowsCost,
                ShowsLevels = ShowsLevels,
                NumberKey = FigureKey,
                Coordinates = variants.CoordinatesOf(variant.Uid),
            };
            // Each box and its loaded value get the same text, so a fresh row does not count as
            // changed. Cost and lowest price load empty when cost is hidden.
            row.Sku = row.LoadedSku = variant.Sku;
            row.Price = row.LoadedPrice = variant.RetailPrice is { } price ? formatter.Editable(price) : string.Empty;
            row.Cost = row.LoadedCost = ShowsCost && variant.CostPrice is { } cost ? formatter.Editable(cost) : string.Empty;
            row.MinPrice = row.LoadedMinPrice = ShowsCost && variant.MinSellingPrice is { } floor ? formatter.Editable(floor) : string.Empty;
            if (onHand.TryGetValue(variant.Uid, out var held))
            {
                row.OnHandQuantity = held.Available;
                row.OnHand = formatter.Quantity(held.Available);
            }

            if (levels.TryGetValue(variant.Uid, out var level))
            {
                row.LoadedLevels = level;
                row.Minimum = formatter.Editable(level.Minimum);
                row.ReorderPoint = formatter.Editable(level.ReorderPoint);
                row.ReorderQuantity = formatter.Editable(level.ReorderQuantity);
            }

            // This is taken after the levels are filled, so a row counts its levels as changed
            // only once they differ from what was read.
            row.LoadedLevelCells = row.LevelCells;
            // The typed figures go over the fresh ones while the loaded values stay, so the
            // restored row reads as changed and can be saved again.
            if (typed.FirstOrDefault(each => each.Uid == variant.Uid) is { } refusedRow)
            {
                (row.Price, row.Cost, row.MinPrice, row.Sku) = (refusedRow.Price, refusedRow.Cost, refusedRow.MinPrice, refusedRow.Sku);
                (row.Minimum, row.ReorderPoint, row.ReorderQuantity) = (refusedRow.Minimum, refusedRow.ReorderPoint, refusedRow.ReorderQuantity);
            }

            if (words is not null)
            {
                row.SetWords(words);
            }

            Rows.Add(row);
        }

        showing = false;
        // After a restore, the previous Status, which is the refusal message, stays on show.
        // Otherwise it is cleared, unless the grid is empty or every size is archived.
        Status = Rows.Count == 0 ? localiser.Text(VariantGridStringKeys.Empty)
            : Rows.All(row => row.IsArchived) ? localiser.Text(VariantGridStringKeys.AllArchived)
            : typed.Length > 0 ? Status
            : string.Empty;
        Notify(nameof(Status));
        Notify(nameof(WithoutBarcodeCount));
        RowsReloaded?.Invoke(this, EventArgs.Empty);
    }

    private void Edited()
    {
        if (showing)
        {
            return;
        }

        Notify(nameof(WithoutBarcodeCount));
        Notify(nameof(HasEdits));
        RowEdited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A figure reduced to what a comparison needs: "1,000" and "1000.00" read the same.</summary>
    private static string FigureKey(string text)
        => decimal.TryParse(text, FigureStyles, CultureInfo.InvariantCulture, out var value)
            ? value.ToString(CultureInfo.InvariantCulture)
            : text.Trim();

    /// <summary>
    /// Price is sent only when it differs from what was loaded, and SKU only when it differs
    /// exactly (ordinal), trimmed. Cost and lowest price are sent whenever cost shows, changed or
    /// not. Levels are parsed only when their cells differ from the loaded ones.
    /// </summary>
    private bool TryEdit(VariantGridRowViewModel row, out VariantGridEdit edit)
    {
        edit = default;
        var currency = formatter.Profile.Currency;
        if (!TryMoney(row.Price, currency, out var price)
            || !TryMoney(row.Cost, currency, out var cost)
            || !TryMoney(row.MinPrice, currency, out var minPrice))
        {
            return false;
        }

        ReplenishmentLevels? levels = null;
        if (ShowsLevels && location() is { } at && !string.Equals(row.LevelCells, row.LoadedLevelCells, StringComparison.Ordinal))
        {
            if (UnitOf(row.Variant) is not { } unit
                || !TryQuantity(row.Minimum, unit, out var minimum)
                || !TryQuantity(row.ReorderPoint, unit, out var reorderPoint)
                || !TryQuantity(row.ReorderQuantity, unit, out var reorderQuantity))
            {
                return false;
            }

            levels = new ReplenishmentLevels(row.Uid, at, minimum, reorderPoint, reorderQuantity);
        }

        edit = new VariantGridEdit(
            row.Uid,
            Price: row.PriceIsAsLoaded ? null : price,
            Cost: ShowsCost ? cost : null,
            Sku: string.Equals(row.Sku, row.LoadedSku, StringComparison.Ordinal) ? null : row.Sku.Trim(),
            Levels: levels,
            MinPrice: ShowsCost ? minPrice : null);
        return true;
    }

    /// <summary>An empty box reads as no figure; anything else must be a non-negative amount.</summary>
    private static bool TryMoney(string text, Currency currency, out Money? money)
    {
        money = null;
        // A blank box is readable and gives no amount, so saving it sends null for that figure.
        if (text.Trim().Length == 0)
        {
            return true;
        }

        // For example, "1,250.50" reads as 1250.50, while "abc" or any signed text fails.
        if (!decimal.TryParse(text, FigureStyles, CultureInfo.InvariantCulture, out var amount) || amount < 0m)
        {
            return false;
        }

        money = Money.FromDecimal(amount, currency);
        return true;
    }

    private static bool TryQuantity(string text, Unit unit, out Quantity quantity)
    {
        // A blank level box reads as zero in the size's unit.
        quantity = Quantity.Zero(unit);
        if (text.Trim().Length == 0)
        {
            return true;
        }

        if (!decimal.TryParse(text, FigureStyles, CultureInfo.InvariantCulture, out var amount) || amount < 0m)
        {
            return false;
        }

        quantity = Quantity.FromDecimal(amount, unit);
        return true;
    }

    private Unit? UnitOf(Product variant)
    {
        // An unknown unit code gives null, which callers treat as an unreadable row.
        var definition = units.Find(variant.UnitCode);
        if (definition is null)
        {
            return null;
        }

        // If ToUnit throws InvalidOperationException, for example when a referenced code cannot be
        // resolved, the unit is treated as unknown rather than breaking the save or the
        // adjustment.
        try
        {
            return definition.ToUnit(code => units.Find(code)!);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private string RefusalText(VariantGridRefusal refusal)
    {
        // Any reason not listed here, including the one recorded for unreadable rows, falls back
        // to the partly-saved wording.
        var key = refusal.Reason switch
        {
            VariantGridRefusalReason.SkuTaken => VariantGridStringKeys.SkuTaken,
            VariantGridRefusalReason.BelowMinimumSellingPrice => VariantGridStringKeys.BelowMinimum,
            VariantGridRefusalReason.LevelsNotPermitted => VariantGridStringKeys.LevelsNotPermitted,
            VariantGridRefusalReason.AboveMrp => VariantGridStringKeys.PriceAboveMrp,
            _ => VariantGridStringKeys.PartlySaved,
        };
        // The message text can use both the refused row's name and the conflicting product's name.
        return localiser.Text(key, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = refusal.ProductName,
            ["other"] = refusal.ConflictingName,
        });
    }
}
