using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The Suppliers tab. One product&apos;s supplier list with each one&apos;s
/// product code and agreed cost; dirty-tracked — the tab saves with the
/// product in one act (the purchasing handoff rule — one save, one refusal,
/// purchasing never rereads a half-saved product).
/// </summary>
[EditionFeature(Feature.Procurement)]
public sealed partial class ProductSuppliersTabViewModel : LocalisedViewModel
{
    private readonly ProductSupplierOperations operations;
    private readonly IActorSource actors;
    private readonly INotifier notifier;
    private readonly Func<DateOnly> today;
    private readonly Func<Guid, IReadOnlyList<CostUnitChoice>> unitsOf;
    private readonly Func<bool> writeAllowed;
    private Guid productUid;
    private bool loaded;
    private bool isLoading;
    private bool costsShown;
    private bool canEdit;
    private bool canCreateSupplier;
    private SupplierQuickAdd? supplierQuickAdd;
    private int generation;
    private IReadOnlyList<Supplier> listed = Array.Empty<Supplier>();
    private bool isNew = true;
    private bool retainedSet;
    private string baseline = string.Empty;
    private CategoryChoiceViewModel chosen;
    private IReadOnlyList<ProductSupplierLine> baselineRows = Array.Empty<ProductSupplierLine>();
    private Guid retainedFor = Guid.Empty;

    public ProductSuppliersTabViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        ProductSupplierOperations operations,
        IActorSource actors,
        INotifier notifier,
        Func<DateOnly> today,
        Func<Guid, IReadOnlyList<CostUnitChoice>> unitsOf,
        Func<bool> writeAllowed)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(today);
        ArgumentNullException.ThrowIfNull(unitsOf);
        ArgumentNullException.ThrowIfNull(writeAllowed);

        Localiser = localiser;
        Formatter = formatter;
        this.operations = operations;
        this.actors = actors;
        this.notifier = notifier;
        this.today = today;
        this.unitsOf = unitsOf;
        this.writeAllowed = writeAllowed;

        // Choices[0] must exist from construction, because the SelectedSupplierOption setter falls
        // back to it. The first rebuild replaces this entry with the placeholder.
        Choices.Add(default!);
        chosen = default!;

        Resolve();
    }

    /// <summary>
    /// After a refused save, a reload of the same product keeps the unsaved
    /// list instead of reading it again.
    /// </summary>
    internal bool Retained(Guid uid) => retainedSet && retainedFor == uid;

    public ObservableCollection<ProductSupplierRowViewModel> Rows { get; } = new();

    public ObservableCollection<CategoryChoiceViewModel> Choices { get; } = new();

    public ObservableCollection<DeliveredSupplierItem> Missing { get; } = new();

    // The supplier picker's own list: active suppliers
    // not yet on the list; the placeholder stays out of it.
    public ObservableCollection<PickerOption> SupplierOptions { get; } = new();

    public Task Loading { get; private set; } = Task.CompletedTask;

    // Copy — computed properties, one set per culture.
    public string TabTitle { get; private set; } = string.Empty;

    public string ListTitle { get; private set; } = string.Empty;

    public string ListLock { get; private set; } = string.Empty;

    public string ListHint { get; private set; } = string.Empty;

    public string DeliveredLead { get; private set; } = string.Empty;

    public string DeliveredNone { get; private set; } = string.Empty;

    public string NewProductNote { get; private set; } = string.Empty;

    public string EmptyText { get; private set; } = string.Empty;

    public string ColumnSupplier { get; private set; } = string.Empty;

    public string ColumnCode { get; private set; } = string.Empty;

    public string ColumnAgreed { get; private set; } = string.Empty;

    public string ColumnLast { get; private set; } = string.Empty;

    public string ColumnPreferred { get; private set; } = string.Empty;

    public string AddLabel { get; private set; } = string.Empty;

    public string AddButtonLabel { get; private set; } = string.Empty;

    public string HistoryLabel { get; private set; } = string.Empty;

    public string HistoryHeading { get; private set; } = string.Empty;

    public string DeliveredHeading { get; private set; } = string.Empty;

    public string DeliveredAddLabel { get; private set; } = string.Empty;

    public string LowestLabel { get; private set; } = string.Empty;

    private Func<Guid, string> productNames = _ => string.Empty;

    public ILocaliser Localiser { get; }

    public IValueFormatter Formatter { get; }

    public bool IsLoading => isLoading;

    public bool IsNew => isNew;

    public bool CostsShown => costsShown;

    /// <summary>
    /// Costs are editable only when they are visible, the user may edit, and the product already
    /// exists.
    /// </summary>
    public bool CostsEditable => costsShown && canEdit && !isNew;

    /// <summary>
    /// A new product (create form): agreed cost is the one thing neither
    /// role can type before the product exists — it lands on save.
    /// </summary>
    public bool ShowsCostsAfterSavingNote => canEdit && isNew;

    public bool CanEdit => canEdit;

    /// <summary>
    /// While loading, the empty text stays hidden even though no rows exist yet.
    /// </summary>
    public bool IsEmpty => Rows.Count == 0 && !isLoading;

    /// <summary>
    /// Dirty is value comparison against the state at show: a list
    /// that ends as it began isn&apos;t a pending change.
    /// </summary>
    public bool IsDirty => loaded && Signature() != baseline;

    public bool HasMissing => Missing.Count > 0;

    public CategoryChoiceViewModel ChosenSupplier
    {
        get => chosen;
        set
        {
            chosen = value;
            Notify(nameof(ChosenSupplier));
            Notify(nameof(SelectedSupplierOption));
            Notify(nameof(CanAddChosen));
        }
    }

    public PickerOption? SelectedSupplierOption
    {
        get
        {
            if (chosen.Uid is not Guid uid)
            {
                return null;
            }

            return SupplierOptions.FirstOrDefault(option => option.Key is Guid key && key == uid);
        }
        // When a key matches no choice, FirstOrDefault returns null. Only keys from
        // SupplierOptions, which mirror Choices, are expected here.
        set => ChosenSupplier = value?.Key is Guid key
            ? Choices.FirstOrDefault(choice => choice.Uid is Guid uid && uid == key)!
            : Choices[0];
    }

    public string SupplierPlaceholder => Localiser.Text(ProductSuppliersStringKeys.AddPlaceholder);

    public string SupplierNoResults => Localiser.Text(PickerBoxStringKeys.NoResults);

    public string SupplierClear => Localiser.Text(PickerBoxStringKeys.Clear);

    public bool CanCreateSupplier => canCreateSupplier;

    /// <summary>Whether the supplier picked in the add box can be added: one is picked, it is not on the list yet,
    /// and the list may be edited.</summary>
    public bool CanAddChosen => canEdit && chosen.Uid is Guid uid && !Rows.Any(row => row.SupplierUid == uid);

    /// <summary>The key an agreed-cost box stands for when the list is compared with what is saved: its scaled
    /// units in invariant form when the text reads as money, otherwise the trimmed text, so "5" and "5.00" match.</summary>
    private string AgreedKey(string text)
    {
        string trimmed = text.Trim();
        return trimmed.Length > 0 && NumericInput.TryParseAmount(trimmed, Formatter.Profile, Formatter.Profile.Currency, out Money money)
            ? money.ScaledUnits.ToString(CultureInfo.InvariantCulture)
            : trimmed;
    }

    /// <summary>
    /// Wires the no-match action: &quot;New supplier &apos;X&apos;&quot; (the
    /// create right; picking it opens the one dialog) then the link right.
    /// </summary>
    public void UseSupplierQuickAdd(SupplierQuickAdd quickAdd)
    {
        ArgumentNullException.ThrowIfNull(quickAdd);
        supplierQuickAdd = quickAdd;
        Notify(nameof(SupplierActionText));
    }

    public string SupplierActionText => supplierQuickAdd?.ActionText ?? string.Empty;

    /// <summary>
    /// The action row: creates the supplier (one dialog) then links —
    /// one act for the operator, a second audit entry underneath.
    /// </summary>
    public bool RequestAddSupplier(string typed) => supplierQuickAdd is not null && canEdit
        && supplierQuickAdd.Begin(typed);

    public bool ShowsListLock => !costsShown && !isNew;

    /// <summary>
    /// Count strip over the list (list pages carry a live count).
    /// </summary>
    public string ListCount => Localiser.Plural(
        ProductSuppliersStringKeys.ListCount,
        Rows.Count,
        new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = Formatter.Count(Rows.Count) });

    /// <summary>
    /// The delivered-not-listed box says so when it has nothing to add
    /// (all-clear).
    /// </summary>
    public bool ShowsDeliveredNone => Missing.Count == 0;

    public string NewSupplierNote => Localiser.Text(ProductSuppliersStringKeys.NewNote);

    /// <summary>
    /// Raised when the list changes or reloads, for the caller&apos;s dirty map.
    /// </summary>
    public event EventHandler? DirtyChanged;

    public MoneyAffix Affix => MoneyAffix.From(Formatter);

    /// <summary>
    /// Sets the suppliers the picker offers, e.g. after one was
    /// created on another tab.
    /// </summary>
    public void SetSuppliers(IReadOnlyList<Supplier> suppliers)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        listed = suppliers;
        RebuildChoices();
    }

    /// <summary>
    /// Back to a new product: empties the list and resets visibility, so
    /// nothing from the last product stays behind.
    /// </summary>
    public void Clear()
    {
        generation++;
        productUid = Guid.Empty;
        isNew = true;
        // A new product counts as loaded, with an empty baseline, so suppliers picked on the
        // create form show as dirty and are saved with the product.
        loaded = true;
        isLoading = false;
        retainedSet = false;
        Rows.Clear();
        Missing.Clear();
        costsShown = false;
        canEdit = ReadCanEdit();
        baselineRows = Array.Empty<ProductSupplierLine>();
        // The baseline is taken after the rows are emptied, so the signature of an empty list is
        // the clean state.
        baseline = Signature();
        RebuildChoices();
        Announce();
        // The quick-add refresh is not awaited, and the action text updates when it completes.
        _ = RefreshSupplierActionAsync();
    }

    public Task LoadAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        // A reload of the product whose save was just refused keeps the edited rows and baseline
        // as they are. The flag is spent at once, so only the first reload after the refusal skips
        // the read.
        if (Retained(uid))
        {
            retainedSet = false;
            return Loading = Task.CompletedTask;
        }

        // Each load takes a fresh generation number, and ReadAsync compares against it when the
        // read returns.
        var mine = ++generation;
        productUid = uid;
        isNew = false;
        // Until the read lands, IsDirty is false and SaveAsync returns true without sending
        // changes, so a half-loaded list never produces removals.
        loaded = false;
        isLoading = true;
        retainedSet = false;
        Announce();
        _ = RefreshSupplierActionAsync();
        return Loading = ReadAsync(uid, mine, cancellationToken);
    }

    /// <summary>
    /// Adds the picker&apos;s pick with a blank code and agreed cost (the
    /// selected pick&apos;s name, never the typed text).
    /// </summary>
    public void AddChosen()
    {
        // A new-product form may still add rows. Only the edit right and a real pick gate this.
        if (chosen.Uid is not Guid supplier || !canEdit)
        {
            return;
        }

        AddRow(supplier, chosen.Name, archived: false);
        ChosenSupplier = Choices[0];
    }

    /// <summary>
    /// A supplier just created through quick-add: adds its row and says so.
    /// </summary>
    public void AddCreated(Guid supplierUid, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!canEdit)
        {
            return;
        }

        AddRow(supplierUid, name, archived: false);
        notifier.Info(Localiser.Text(
            ProductSuppliersStringKeys.NewAdded,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["supplier"] = name }));
    }

    /// <summary>
    /// &quot;Also add…&quot; one tap: adds the listed supplier with a
    /// blank code.
    /// </summary>
    public void AddExisting(Guid supplierUid)
    {
        if (!canEdit)
        {
            return;
        }

        var supplier = listed.FirstOrDefault(each => each.Uid == supplierUid);
        if (supplier is null)
        {
            return;
        }

        // The row is flagged archived when the supplier is not active, because this path is not
        // limited to active suppliers.
        AddRow(supplier.Uid, supplier.Name, archived: supplier.Status != SupplierStatus.Active);
    }

    /// <summary>
    /// The delivered-not-listed chips&apos; one-tap add — the same row as
    /// &quot;Also add…&quot;, the chip dismissed.
    /// </summary>
    public void AddMissing(DeliveredSupplierItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!canEdit)
        {
            return;
        }

        AddRow(item.SupplierUid, item.Name, archived: false);
        // The chip is removed whether or not AddRow skipped a duplicate, so the supplier is not
        // offered twice.
        Missing.Remove(item);
        Notify(nameof(HasMissing));
        Notify(nameof(ShowsDeliveredNone));
    }

    public void Remove(ProductSupplierRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row not in the list is ignored, so a second remove of the same row does nothing.
        if (!Rows.Remove(row))
        {
            return;
        }

        RebuildChoices();
        Changed();
    }

    /// <summary>
    /// Toggles a row&apos;s agreed-cost history, reading it off the UI
    /// thread on first open; a refusal shows as no history.
    /// </summary>
    public async Task ToggleHistoryAsync(ProductSupplierRowViewModel row, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The panel flips before any read. Closing, reopening a loaded row, a row not yet saved,
        // or hidden costs never query.
        row.ShowsHistory = !row.ShowsHistory;
        if (!row.ShowsHistory || row.HistoryLoaded || row.IsNewRow || !costsShown)
        {
            return;
        }

        var actor = actors.BeginActionAs();
        // The read runs on the thread pool. ConfigureAwait(true) resumes on the captured context,
        // so the row's history collection is touched back on the UI thread.
        var outcome = await Task.Run(
                () => operations.History.InvokeAsync(
                    actor,
                    new AgreedCostHistoryQuery(productUid, row.SupplierUid),
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(true);

        row.HistoryLines.Clear();
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result is { Count: > 0 } entries)
        {
            var units = row.Units;
            foreach (var entry in entries)
            {
                row.HistoryLines.Add(HistoryLine(entry, units));
            }
        }
        else
        {
            // A refusal and an empty history both show the single "none" line.
            row.HistoryLines.Add(Localiser.Text(ProductSuppliersStringKeys.HistoryNone));
        }

        // Marked loaded even after a refusal, so later opens don't retry the read.
        row.HistoryLoaded = true;
    }

    /// <summary>
    /// The editor&apos;s save step: applies the list&apos;s changes in one
    /// act. False retains the edits for the next save — the handoff rule
    /// (one save, one refusal).
    /// </summary>
    public async Task<bool> SaveAsync(UserActor actor, Guid uid, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Not loaded or nothing changed counts as success, so the product save goes ahead without
        // a supplier call.
        if (!loaded || !IsDirty)
        {
            return true;
        }

        // Only a cost edit that won't decode fails here. The rows stay as typed and the same
        // product is retained for the next save.
        if (!TryBuildChanges(out var changes))
        {
            Retain(uid);
            return false;
        }

        // Edits can differ in signature yet yield no change, for example retyping a code with
        // extra spaces that trim away. That is still a successful save.
        if (changes.Count == 0)
        {
            return true;
        }

        var outcome = await Task.Run(
                () => operations.Apply.InvokeAsync(
                    actor,
                    new ApplyProductSupplierChanges(uid, today(), changes),
                    cancellationToken),
                cancellationToken)
            .ConfigureAwait(true);

        // A guard refusal never reaches the domain. InputInvalid shows the locked back-office
        // line, and any other verdict shows the not-permitted line.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } result)
        {
            notifier.Warning(Localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                ? AccessStringKeys.LockedBackOffice
                : ProductSuppliersStringKeys.RefusedNotPermitted));
            Retain(uid);
            return false;
        }

        // Unchanged is treated as success with no toast, because the domain found nothing to
        // apply. Every other unapplied verdict keeps the edits.
        if (!result.Applied && result.Verdict != ProductSupplierVerdict.NothingToDo)
        {
            // Any other refusal (a supplier taken mid-edit) shows its own
            // line under the base copy; the product waits for the next save.
            notifier.Warning(Refusal(result));
            Retain(uid);
            return false;
        }

        if (result.Applied)
        {
            notifier.Info(Localiser.Text(ProductSuppliersStringKeys.Saved));
        }

        // Any earlier retention ends here, so the next load of this product reads fresh data.
        retainedSet = false;
        return true;
    }

    internal string DirtyMark() => IsDirty ? "dirty" : "clean";

    protected override void Resolve()
    {
        TabTitle = Localiser.Text(ProductSuppliersStringKeys.Tab);
        NewProductNote = Localiser.Text(ProductSuppliersStringKeys.NewProductNote);
        EmptyText = Localiser.Text(ProductSuppliersStringKeys.Empty);
        ColumnSupplier = Localiser.Text(ProductSuppliersStringKeys.ColumnSupplier);
        ColumnCode = Localiser.Text(ProductSuppliersStringKeys.ColumnCode);
        ColumnAgreed = Localiser.Text(ProductSuppliersStringKeys.ColumnAgreed);
        ColumnLast = Localiser.Text(ProductSuppliersStringKeys.ColumnLast);
        ColumnPreferred = Localiser.Text(ProductSuppliersStringKeys.ColumnPreferred);
        AddLabel = Localiser.Text(ProductSuppliersStringKeys.AddLabel);
        AddButtonLabel = Localiser.Text(ProductSuppliersStringKeys.AddButton);
        HistoryLabel = Localiser.Text(ProductSuppliersStringKeys.HistoryButton);
        HistoryHeading = Localiser.Text(ProductSuppliersStringKeys.HistoryHeading);
        DeliveredHeading = Localiser.Text(ProductSuppliersStringKeys.DeliveredHeading);
        DeliveredAddLabel = Localiser.Text(ProductSuppliersStringKeys.DeliveredAdd);
        LowestLabel = Localiser.Text(ProductSuppliersStringKeys.Lowest);
        ListTitle = Localiser.Text(ProductSuppliersStringKeys.ListTitle);
        ListLock = Localiser.Text(ProductSuppliersStringKeys.ListLock);
        ListHint = Localiser.Text(ProductSuppliersStringKeys.ListHint);
        DeliveredLead = Localiser.Text(ProductSuppliersStringKeys.DeliveredLead);
        DeliveredNone = Localiser.Text(ProductSuppliersStringKeys.DeliveredNone);
    }

    private async Task ReadAsync(Guid uid, int mine, CancellationToken cancellationToken)
    {
        var actor = actors.BeginActionAs();
        var (outcome, units) = await Task.Run(
                async () =>
                {
                    var read = await operations.View
                        .InvokeAsync(actor, new ProductSuppliersQuery(uid), cancellationToken)
                        .ConfigureAwait(false);
                    return (read, unitsOf(uid));
                },
                cancellationToken)
            .ConfigureAwait(true);
        // A newer LoadAsync or Clear has bumped the generation while this read ran; dropping the
        // stale result keeps an earlier product's rows from landing on the one now shown.
        if (mine != generation)
        {
            return;
        }

        // A refused read leaves an empty list with costs hidden and no baseline rows, so a later
        // save would send no removals.
        Rows.Clear();
        Missing.Clear();
        costsShown = false;
        canEdit = ReadCanEdit();
        baselineRows = Array.Empty<ProductSupplierLine>();
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result is { } view)
        {
            costsShown = view.CostsShown;
            baselineRows = view.Suppliers;
            foreach (var line in view.Suppliers)
            {
                Rows.Add(RowFor(line.SupplierUid, line.SupplierName, line.SupplierArchived, line, units));
            }

            foreach (var missing in view.DeliveredNotListed)
            {
                Missing.Add(MissingItem(missing));
            }
        }

        MarkLowest();
        loaded = true;
        isLoading = false;
        // The baseline is taken after the rows are built, so a freshly loaded list is clean.
        baseline = Signature();
        RebuildChoices();
        Announce();
    }

    private ProductSupplierRowViewModel RowFor(
        Guid supplier,
        string name,
        bool archived,
        ProductSupplierLine? line,
        IReadOnlyList<CostUnitChoice> units)
        => new(this, supplier, name, archived, line, units, Localiser, Formatter,
            Changed, OnPreferredChosen);

    private void AddRow(Guid supplierUid, string name, bool archived)
    {
        // A supplier already on the list is ignored. This keeps SupplierUid unique, which
        // TryBuildChanges relies on when it builds a dictionary keyed by it.
        if (Rows.Any(row => row.SupplierUid == supplierUid))
        {
            return;
        }

        // New rows reuse the first row's unit list instead of calling unitsOf again. All rows
        // belong to one product, so they share its units.
        var units = Rows.Count > 0 ? Rows[0].Units : unitsOf(productUid);
        Rows.Add(RowFor(supplierUid, name, archived, null, units));
        RebuildChoices();
        Changed();
    }

    private DeliveredSupplierItem MissingItem(DeliveredNotListed each)
    {
        var args = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["supplier"] = each.SupplierName,
            ["date"] = Formatter.DateOf(each.LastBoughtAtUtc),
        };
        if (each.LastCost is { } last)
        {
            args["amount"] = Formatter.AmountPlain(last);
        }

        return new DeliveredSupplierItem(
            each.SupplierUid,
            each.SupplierName,
            Localiser.Text(
                each.LastCost is null
                    ? ProductSuppliersStringKeys.DeliveredLineNoCost
                    : ProductSuppliersStringKeys.DeliveredLine,
                args),
            Localiser.Text(
                ProductSuppliersStringKeys.DeliveredAddName,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["supplier"] = each.SupplierName }));
    }

    /// <summary>
    /// Flipping a row&apos;s star clears it on the rest.
    /// </summary>
    private void OnPreferredChosen(ProductSupplierRowViewModel chosenRow)
    {
        // At most one row is preferred. Reference comparison spares the row that was just starred.
        foreach (var row in Rows.Where(row => !ReferenceEquals(row, chosenRow)))
        {
            row.SetPreferred(false);
        }
    }

    private void MarkLowest()
    {
        Money? lowest = null;
        foreach (var row in Rows)
        {
            // The comparison uses the per-base-unit cost, so quotes made in different pack sizes
            // compare fairly.
            var agreed = row.Read?.Agreed;
            if (agreed is not null && (lowest is null || agreed.PerBaseUnit < lowest.Value))
            {
                lowest = agreed.PerBaseUnit;
            }
        }

        var priced = Rows.Count(row => row.Read?.Agreed is not null);
        foreach (var row in Rows)
        {
            // Lowest is marked only when at least two rows have an agreed cost. One priced row
            // among three gets no badge. Ties all get it: two rows at 4.00 per base unit are both
            // marked lowest.
            row.IsLowest = priced > 1 && row.Read?.Agreed is { } agreed && agreed.PerBaseUnit == lowest;
            row.RaiseLowest();
        }
    }

    private void RebuildChoices()
    {
        // Suppliers already on the list and inactive ones stay out of both pickers. Rebuilding
        // after every add or remove keeps the two lists in step.
        var onList = new HashSet<Guid>(Rows.Select(row => row.SupplierUid));
        Choices.Clear();
        SupplierOptions.Clear();
        // The placeholder is Choices[0] and has no uid, so AddChosen does nothing while it is
        // selected.
        Choices.Add(new CategoryChoiceViewModel(null, Localiser.Text(ProductSuppliersStringKeys.AddPlaceholder)));
        foreach (var supplier in listed.Where(
            each => each.Status == SupplierStatus.Active && !onList.Contains(each.Uid)))
        {
            Choices.Add(new CategoryChoiceViewModel(supplier.Uid, supplier.Name));
            // The picker option carries an empty detail line.
            SupplierOptions.Add(new PickerOption(supplier.Uid, supplier.Name, ""));
        }

        // Any rebuild drops the current pick back to the placeholder, because the picked supplier
        // may have just left the list.
        chosen = Choices[0];
        Notify(nameof(ChosenSupplier));
        Notify(nameof(SelectedSupplierOption));
        Notify(nameof(CanAddChosen));
        Notify(nameof(ListCount));
    }

    private string HistoryLine(AgreedCostEntry entry, IReadOnlyList<CostUnitChoice> units)
    {
        var when = Formatter.BusinessDate(entry.EffectiveDay);
        // An entry with no cost marks the day the agreed cost was ended.
        if (entry.Cost is not { } cost)
        {
            return Localiser.Text(
                ProductSuppliersStringKeys.HistoryEnded,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = when, ["who"] = entry.UserName });
        }

        // The unit is picked in this order: the unit matching the quoted pack, then the base unit
        // for a loose cost, then the first unit. If the list is empty, a nameless factor-1 unit is
        // used, so the amount is shown unscaled.
        var unit = units.FirstOrDefault(each =>
            cost.Quoted is { } quoted
            && each.RootFactor == quoted.RootFactor
            && each.PackUid == quoted.PackUid)
            ?? units.FirstOrDefault(each => cost.Quoted is null && each.RootFactor == 1 && each.PackUid is null)
            ?? (units.Count > 0 ? units[0] : new CostUnitChoice(string.Empty, 1, null));
        // The amount is scaled to the chosen unit's root factor. For example, a base cost of 0.50
        // shown in a unit with factor 12 reads 6.00.
        var amount = cost.CostFor(unit.RootFactor);
        return Localiser.Text(
            ProductSuppliersStringKeys.HistoryEntry,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["date"] = when,
                ["amount"] = Formatter.AmountPlain(amount),
                ["unit"] = Localiser.Text(
                    ProductSuppliersStringKeys.PerUnit,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["unit"] = unit.UnitName }),
                ["who"] = entry.UserName
            });
    }

    /// <summary>
    /// The product&apos;s supplier links as the edit&apos;s ordered changes:
    /// removals, then per row a new link or a code change, then the
    /// preferred flip. False when a pending cost edit won&apos;t decode.
    /// </summary>
    private bool TryBuildChanges(out List<ProductSupplierChange> changes)
    {
        changes = [];
        // ToDictionary throws on a duplicate key. AddRow's duplicate check is what keeps this from
        // throwing.
        var now = Rows.ToDictionary(row => row.SupplierUid);

        // Removals go first in the ordered change list, then each row's link or code change,
        // preferred flag and cost.
        foreach (var was in baselineRows)
        {
            if (!now.ContainsKey(was.SupplierUid))
            {
                changes.Add(new UnlinkSupplier(was.SupplierUid));
            }
        }

        foreach (var row in Rows)
        {
            var code = row.Code.Trim();
            if (row.Read is null)
            {
                // A new link always starts unpreferred. A star set on it is sent as a separate
                // SetPreferredSupplier right after.
                changes.Add(new LinkSupplier(row.SupplierUid, code, MakePreferred: false));
            }
            else if (row.Read.SupplierCode != code)
            {
                changes.Add(new SetSupplierCode(row.SupplierUid, code));
            }

            // Only a switch to preferred is sent. A row that was already preferred sends nothing.
            if (row.IsPreferred && row.Read?.IsPreferred != true)
            {
                changes.Add(new SetPreferredSupplier(row.SupplierUid));
            }

            // Costs are only diffed when they are visible and the product exists. A new product's
            // costs can't be typed, and hidden costs must not be sent.
            if (costsShown && !isNew && !TryCostChange(row, changes))
            {
                return false;
            }
        }

        // Survived-and-cleared is the lock's only preferred signal;
        // removing the preferred row alone isn't an intent to clear.
        if (baselineRows.Any(was => was.IsPreferred && now.ContainsKey(was.SupplierUid))
            && !Rows.Any(row => row.IsPreferred))
        {
            changes.Add(new ClearPreferredSupplier());
        }

        return true;
    }

    /// <summary>
    /// Adds the agreed-cost change one row's box asks for: a cleared box ends a held cost, a different amount or
    /// unit sets a new one. False, with the refusal said, when the box does not read as a cost.
    /// </summary>
    private bool TryCostChange(ProductSupplierRowViewModel row, List<ProductSupplierChange> changes)
    {
        string typed = row.AgreedText.Trim();
        AgreedCost? held = row.Read?.Agreed;
        if (typed.Length == 0)
        {
            if (held is not null)
            {
                changes.Add(new EndAgreedCost(row.SupplierUid));
            }

            return true;
        }

        if (!NumericInput.TryParseAmount(typed, Formatter.Profile, Formatter.Profile.Currency, out Money amount) || amount.IsNegative)
        {
            notifier.Warning(Localiser.Text(ProductSuppliersStringKeys.RefusedCostInvalid));
            return false;
        }

        CostUnitChoice unit = row.SelectedUnit ?? new CostUnitChoice(string.Empty, 1, null);
        if (held is not null && SameUnit(held, unit) && held.CostFor(unit.RootFactor) == amount)
        {
            return true;
        }

        changes.Add(new SetAgreedCost(row.SupplierUid, amount, unit.RootFactor, unit.PackUid));
        return true;
    }

    /// <summary>
    /// Base of one root equals the root itself — a held loose cost and the
    /// base choice are the same inputs.
    /// </summary>
    private static bool SameUnit(AgreedCost held, CostUnitChoice unit)
    {
        if (held.Quoted is not { } quoted)
        {
            return unit.RootFactor == 1 && unit.PackUid is null;
        }

        return quoted.RootFactor == unit.RootFactor && quoted.PackUid == unit.PackUid;
    }

    private string Refusal(ProductSupplierOutcome outcome)
    {
        // The supplier name comes from the current rows. A conflict on a supplier no longer listed
        // shows an empty name.
        var supplier = outcome.ConflictSupplierUid is { } uid
            ? Rows.FirstOrDefault(row => row.SupplierUid == uid)?.SupplierName ?? string.Empty
            : string.Empty;
        return outcome.Verdict switch
        {
            ProductSupplierVerdict.CodeTaken => Localiser.Text(
                ProductSuppliersStringKeys.RefusedCodeTaken,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["product"] = ProductNameOf(outcome.ConflictProductUid),
                    ["supplier"] = supplier,
                }),
            ProductSupplierVerdict.CostNotPermitted
                => Localiser.Text(ProductSuppliersStringKeys.RefusedCostNotPermitted),
            ProductSupplierVerdict.CostInvalid
                => Localiser.Text(ProductSuppliersStringKeys.RefusedCostInvalid),
            ProductSupplierVerdict.SupplierArchived => Localiser.Text(
                ProductSuppliersStringKeys.RefusedSupplierArchived,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["supplier"] = supplier }),
            _ => Localiser.Text(ProductSuppliersStringKeys.RefusedUnknown),
        };
    }

    /// <summary>
    /// The name of the product that already holds a conflicting code.
    /// </summary>
    private string ProductNameOf(Guid? uid) => uid is { } id ? productNames(id) : string.Empty;

    /// <summary>
    /// Hooks the product-name lookup that the code-conflict refusal uses.
    /// </summary>
    public void UseProductNames(Func<Guid, string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        productNames = names;
    }

    private void Retain(Guid uid)
    {
        retainedFor = uid;
        retainedSet = true;
    }

    /// <summary>
    /// Editing needs write access and the manage right; creating a supplier
    /// from the picker also needs the create right.
    /// </summary>
    private bool ReadCanEdit()
    {
        var permissions = actors.BeginActionAs().Permissions;
        // Both the write switch and the manage right are read fresh on every load or clear, so a
        // changed role takes effect on the next product shown.
        var allow = writeAllowed() && permissions.Has(Permissions.ProductSupplierManage);
        // Creating a supplier also needs the edit right, so a user with the create right alone
        // gets no quick-add action.
        canCreateSupplier = allow && permissions.Has(Permissions.SupplierCreate);
        Notify(nameof(SupplierActionText));
        return allow;
    }

    private async Task RefreshSupplierActionAsync()
    {
        if (supplierQuickAdd is { } quickAdd)
        {
            await quickAdd.RefreshAsync().ConfigureAwait(true);
            Notify(nameof(SupplierActionText));
        }
    }

    private string Signature()
    {
        var parts = new StringBuilder();
        foreach (var row in Rows)
        {
            // One segment per row, in row order. It holds the supplier uid, trimmed code, star,
            // normalised agreed text, unit factor and pack, for example "ab12…|X-7|1|4.5|12|;".
            // Reordering rows therefore changes the signature and counts as an edit.
            parts.Append(row.SupplierUid.ToString("N"))
                .Append('|')
                .Append(row.Code.Trim())
                .Append('|')
                .Append(row.IsPreferred ? '1' : '0')
                .Append('|')
                .Append(AgreedKey(row.AgreedText))
                .Append('|')
                .Append(row.SelectedUnit?.RootFactor.ToString(CultureInfo.InvariantCulture) ?? string.Empty)
                .Append('|')
                .Append(row.SelectedUnit?.PackUid?.ToString("N") ?? string.Empty)
                .Append(';');
        }

        return parts.ToString();
    }

    private void Changed()
    {
        Notify(nameof(IsDirty));
        Notify(nameof(IsEmpty));
        Notify(nameof(HasMissing));
        Notify(nameof(CanAddChosen));
        DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Announce()
    {
        // An empty property name tells bindings that every property changed. It refreshes all copy
        // and flags after a load or clear.
        Notify(string.Empty);
        DirtyChanged?.Invoke(this, EventArgs.Empty);
    }
}
