using System.Collections.ObjectModel;
using TalroVia.Application.Input;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The no-receipt return's composer: lines built by searching the catalogue, each priced
/// through the quote action, edited in place, and turned into a request.
///
/// <para>Pressing Enter while the term the searcher answered for still matches the box adds the
/// highlighted hit; if the box has changed since, it searches first. A code that matches more
/// than one product shows the full search and adds nothing until a hit is chosen; a code that
/// names a device offers to open that device's sale or a buyback.</para>
///
/// <para>Each line opens at today's price, which is kept as <c>Cap</c> so the row can show
/// today's figure when the refund price is below it.</para>
/// </summary>
public sealed class NoReceiptItemsViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly NoReceiptItemsActions actions;
    private readonly IReadOnlyList<SaleReturnReason> reasons;
    private readonly Currency currency;

    /// <summary>One in-progress line — the search hit it was priced from, plus how much.</summary>
    private sealed class Entry
    {
        internal required NoReceiptHit Hit { get; init; }
        internal required Quantity Quantity { get; set; }
        internal required Money UnitPrice { get; set; }

        /// <summary>Today's price for the line — the most a line may ask back.</summary>
        internal required Money Cap { get; set; }
        internal string Reason { get; set; } = string.Empty;
        internal ReturnDisposition? Disposition { get; set; }
        internal Guid Uid { get; } = Guid.NewGuid();

        /// <summary>The lot the product is returned against; null until the asker answers.</summary>
        internal NoReceiptLot? Lot { get; set; }

        /// <summary>Whether the lot asker has already run for this line.</summary>
        internal bool LotAsked { get; set; }
    }

    private readonly List<Entry> entries = [];
    private readonly Guid key = Guid.NewGuid();
    private string searchTerm = string.Empty;
    private string searchedTerm = string.Empty;
    private List<NoReceiptHit> hits = [];
    private NoReceiptDeviceFinding? device;
    private bool searched;
    private int selectedHit;
    private bool addOnSingle;
    private bool ambiguous;
    private bool hitChosenByPerson;
    private string notice = string.Empty;
    private bool noticeIsProblem = true;
    private int focused;
    private bool busy;
    private EditKind editing;
    private string editText = string.Empty;
    private string editError = string.Empty;
    private List<NoReceiptLot> lots = [];
    private Guid? pickingLotFor;
    private int selectedLot;
    private CounterCustomerViewModel? customer;

    public ObservableCollection<NoReceiptHitRow> Hits { get; } = [];
    public ObservableCollection<NoReceiptRowViewModel> Rows { get; } = [];
    public ObservableCollection<NoReceiptLotRow> LotRows { get; } = [];
    public string EmptySearchText { get; private set; } = string.Empty;
    public string DeviceTitle { get; private set; } = string.Empty;
    public string DeviceDetail { get; private set; } = string.Empty;
    public string DeviceActionLabel { get; private set; } = string.Empty;
    public string EditCaption { get; private set; } = string.Empty;
    public string LotTitle { get; private set; } = string.Empty;
    public string CustomerCaption { get; private set; } = string.Empty;
    public string CustomerText { get; private set; } = string.Empty;
    public string CustomerDetail { get; private set; } = string.Empty;
    public string CustomerButtonLabel { get; private set; } = string.Empty;
    public string CustomerKeystroke { get; init; } = string.Empty;
    public string BannerTitle { get; private set; } = string.Empty;
    public string BannerDetail { get; private set; } = string.Empty;
    public string ItemsText { get; private set; } = string.Empty;
    public string GoodsText { get; private set; } = string.Empty;
    public string TaxLabel { get; private set; } = string.Empty;
    public string TaxText { get; private set; } = string.Empty;
    public string RefundValueLabel { get; private set; } = string.Empty;
    public string TotalText { get; private set; } = string.Empty;
    public string CurrencyAffix { get; private set; } = string.Empty;
    public string ReviewLabel { get; private set; } = string.Empty;
    public string ScanHint { get; private set; } = string.Empty;
    public string ScanName { get; private set; } = string.Empty;
    public string ItemColumn { get; private set; } = string.Empty;
    public string QuantityColumn { get; private set; } = string.Empty;
    public string RefundEachColumn { get; private set; } = string.Empty;
    public string AmountColumn { get; private set; } = string.Empty;
    public string EmptyText { get; private set; } = string.Empty;
    public string QuantityLabel { get; private set; } = string.Empty;
    public string RefundPriceLabel { get; private set; } = string.Empty;
    public string ReasonLabel { get; private set; } = string.Empty;
    public string DeleteLabel { get; private set; } = string.Empty;
    public string LotLabel { get; private set; } = string.Empty;
    public string LotUseLabel { get; private set; } = string.Empty;
    public string ApplyLabel { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string EscapeKeystroke { get; private set; } = string.Empty;
    public string EnterKeystroke { get; private set; } = string.Empty;
    public string DeleteKeystroke { get; private set; } = string.Empty;
    public event EventHandler<Guid>? ReasonRequested;
    public event EventHandler? FocusScanRequested;
    public event EventHandler? LookupUnresolved;
    public event EventHandler? ReviewRequested;

    public Guid IdempotencyKey => key;
    public bool IsBusy => busy;
    public Money Total
    {
        get
        {
            Money sum = Money.Zero(currency);
            foreach (Entry each in entries) sum += Line(each);
            return sum;
        }
    }
    public int LineCount => entries.Count;
    public CounterCustomerViewModel? Customer => customer;

    public NoReceiptItemsViewModel(ILocaliser localiser, IValueFormatter formatter,
        NoReceiptItemsActions actions, IReadOnlyList<SaleReturnReason> reasons, Currency currency)
    {
        System.ArgumentNullException.ThrowIfNull(localiser);
        System.ArgumentNullException.ThrowIfNull(formatter);
        System.ArgumentNullException.ThrowIfNull(actions);
        System.ArgumentNullException.ThrowIfNull(reasons);
        this.localiser = localiser;
        this.formatter = formatter;
        this.actions = actions;
        this.reasons = reasons;
        this.currency = currency;
        Resolve();
    }

    /// <summary>The lines being returned, as the summary and the receipt list them.</summary>
    public IReadOnlyList<ReturningLineViewModel> ReturningLines()
    {
        string badge = localiser.Text(NoReceiptStringKeys.ReturningBadge);
        List<ReturningLineViewModel> lines = [];
        foreach (Entry each in entries)
        {
            // The unit's short name where one is known, otherwise its code.
            string unit = each.Quantity.Unit.Code;
            // An empty or missing short name falls back to the unit code.
            string kin = actions.UnitShortName?.Invoke(unit) is { Length: > 0 } name ? name : unit;
            lines.Add(new ReturningLineViewModel(
                each.Hit.Name,
                badge,
                "−" + formatter.QuantityPlain(each.Quantity),
                kin,
                formatter.AmountPlain(each.UnitPrice),
                formatter.AmountPlain(-Line(each))));
        }

        return lines;
    }
    /// <summary>
    /// Review needs every line to have a reason and a customer with both a name and a phone, and no
    /// edit or lot pick may be open.
    /// </summary>
    public bool CanReview => !busy && entries.Count > 0
        && entries.All(each => each.Reason.Length > 0)
        && customer is { Phone.Length: > 0, Name.Length: > 0 } && editing == EditKind.None && pickingLotFor == null;
    public NoReceiptRequest? ToRequest()
    {
        // Checking for null here also gives the non-null chosen value used below.
        if (!CanReview || customer is not { } chosen)
            return null;

        List<NoReceiptLineRequest> lines =
        [
            ..entries.Select(each => new NoReceiptLineRequest(
                each.Hit.ProductUid,
                each.Hit.PackLevelUid,
                each.Quantity,
                each.UnitPrice,
                each.Reason,
                each.Lot?.Uid)),
        ];
        // The same idempotency key is sent every time this view model builds a request, so
        // submitting again is recognisably the same request.
        return new NoReceiptRequest(lines, chosen.Uid, chosen.Name, chosen.Phone, key);
    }

    /// <summary>What the search bar holds — writing it never searches; Search or Enter does.</summary>
    public string SearchTerm
    {
        get => searchTerm;
        set
        {
            string next = value ?? string.Empty;
            if (string.Equals(next, searchTerm, StringComparison.Ordinal)) return;
            searchTerm = next;
            Notify();
        }
    }
    public bool HasHits => Hits.Count > 0;
    public bool HasEmptySearch => EmptySearchText.Length > 0;
    public bool HasDevice => device != null;

    /// <summary>The highlighted hit: what Enter adds, and what the rows mark as current.</summary>
    public int SelectedHitIndex
    {
        get => selectedHit;
        set
        {
            // With no hits the index is held at 0; otherwise it is kept within the list.
            int clamped = hits.Count == 0 ? 0 : Math.Clamp(value, 0, hits.Count - 1);
            if (clamped == selectedHit) return;
            selectedHit = clamped;
            RebuildHits();
            Notify();
        }
    }
    public bool MoveHit(int stepBy)
    {
        if (hits.Count == 0) return false;
        // An arrow press is the seller choosing a hit.
        hitChosenByPerson = true;
        // Only the sign of the step is used, so any press moves one place.
        SelectedHitIndex = selectedHit + Math.Sign(stepBy);
        return true;
    }
    public bool CanActOnDevice => device is { } finding && (finding.Kind == NoReceiptDeviceKind.SoldHere
        ? actions.OpenSale != null : actions.OpenBuyback != null);

    /// <summary>Search for what the box holds — the scan button's way in.</summary>
    public void SearchNow()
    {
        string term = searchTerm.Trim();
        searchedTerm = term;
        ClearNotice();
        if (term.Length == 0)
        {
            ClearSearch();
            Refresh();
            return;
        }
        Run(SearchAsync(term));
    }

    private async Task SearchAsync(string term)
    {
        NoReceiptSearchAnswer answer = await actions.Search(term).ConfigureAwait(true);
        // Only the newest search may write its result: SearchNow records the term before the
        // await, so an older answer that arrives late is dropped here.
        if (!string.Equals(searchedTerm, term, StringComparison.Ordinal))
            return;                 // Someone typed on — this answer is stale.
        hits = [.. answer.Hits];
        device = answer.Device;
        ambiguous = answer.Ambiguous;
        hitChosenByPerson = false;
        searched = true;
        selectedHit = 0;
        Refresh();

        // Both "nothing found" and "a device code not known here" count as unresolved lookups.
        if (hits.Count == 0 && device == null || device is { Kind: NoReceiptDeviceKind.Unknown })
            LookupUnresolved?.Invoke(this, EventArgs.Empty);

        // One hit, nothing else, and this search came from Enter or a scan: add the product.
        // A person who clicked Search gets the list instead, to decide from.
        if (addOnSingle && hits.Count == 1 && device == null && !ambiguous)
        {
            addOnSingle = false;
            ClearNotice();
            await AddAsync(hits[0]).ConfigureAwait(true);
            return;
        }
        // Reset on every path, so a later click on Search never inherits an earlier Enter's
        // request to add.
        addOnSingle = false;
    }

    /// <summary>Enter, or the scan: add what the searcher answered for while the box still holds it.
    /// If the box has been typed on since, (re)search first.</summary>
    public void Submit()
    {
        if (busy) return;
        // A search is also needed when nothing has been searched since the last add or clear, even
        // if the box text matches, because ClearSearch resets searched to false.
        if (!string.Equals(searchTerm.Trim(), searchedTerm, StringComparison.Ordinal) || !searched)
        {
            // Tells SearchAsync that this search came from Enter or a scan, so a single clear hit
            // may be added straight away.
            addOnSingle = true;
            SearchNow();
            return;
        }
        // A code that matches more than one product adds nothing on Enter until an arrow press has
        // chosen a hit.
        if (ambiguous && !hitChosenByPerson) return;            // the full search is on screen — nothing is decided
        if (selectedHit >= 0 && selectedHit < hits.Count)
            Add(hits[selectedHit]);
    }

    /// <summary>Clicking a hit adds that hit.</summary>
    public void AddAt(int index)
    {
        if (busy || index < 0 || index >= hits.Count) return;
        Add(hits[index]);
    }

    /// <summary>Opens the sale the device was sold on, or the buyback for a device not sold here.</summary>
    public void ActOnDevice()
    {
        if (device == null) return;
        if (device.Kind == NoReceiptDeviceKind.SoldHere)
        {
            actions.OpenSale?.Invoke(device.SaleUid);
            return;
        }
        actions.OpenBuyback?.Invoke();
    }

    private void Add(NoReceiptHit hit)
    {
        ClearNotice();
        Run(AddAsync(hit));
    }

    private async Task AddAsync(NoReceiptHit hit)
    {
        // With no customer chosen, the empty uid is sent for the quote.
        NoReceiptQuoteAnswer quote = await actions.Quote(hit, customer?.Uid ?? Guid.Empty).ConfigureAwait(true);
        // A product that cannot be priced is refused with a notice, and nothing is added.
        if (!quote.Priced)
        {
            ShowNotice(localiser.Text(NoReceiptStringKeys.RefusedNoPrice), isProblem: true);
            LookupUnresolved?.Invoke(this, EventArgs.Empty);
            return;
        }
        // Only a line still at its cap absorbs a repeat; a line whose refund price was lowered
        // stays as it is, and the same product gets a fresh line at today's price.
        Entry? sameAsBefore = entries.FirstOrDefault(each =>
            each.Hit.ProductUid == hit.ProductUid && each.Hit.PackLevelUid == hit.PackLevelUid
            && each.UnitPrice == each.Cap);
        if (sameAsBefore != null)
        {
            // Repeating a product that is still at today's price adds one to that line; the
            // quantity is kept in millionths, so 1_000_000 scaled units is one whole unit, and
            // 2_000_000 becomes 3_000_000 after a second scan.
            sameAsBefore.Quantity = Quantity.FromScaledUnits(sameAsBefore.Quantity.ScaledUnits + 1_000_000L, sameAsBefore.Quantity.Unit);
            focused = entries.IndexOf(sameAsBefore);
        }
        else
        {
            entries.Add(new Entry
            {
                Hit = hit,
                Quantity = Quantity.FromScaledUnits(1_000_000L, hit.Unit),
                UnitPrice = quote.TodaysUnitPrice,
                Cap = quote.TodaysUnitPrice
            });
            focused = entries.Count - 1;
        }

        // The search is over once its answer has become a line: the box empties but keeps
        // focus, so the next reference is a scan away.
        searchTerm = string.Empty;
        searchedTerm = string.Empty;
        ClearSearch();
        Refresh();

        // A new line, or one still without a reason, is asked for its reason.
        if (sameAsBefore == null || sameAsBefore.Reason.Length == 0)
            ReasonRequested?.Invoke(this, entries[focused].Uid);
        FocusScanRequested?.Invoke(this, EventArgs.Empty);
    }
    private void ClearSearch()
    {
        hits = [];
        device = null;
        searched = false;
        selectedHit = 0;
    }
    public void DeleteFocused()
    {
        if (!CanEditFocused || focused >= entries.Count) return;
        entries.RemoveAt(focused);
        // After the last line is deleted, focus moves to the new last line, or to 0 when none are
        // left.
        focused = Math.Clamp(focused, 0, Math.Max(0, entries.Count - 1));
        ClearNotice();          // The line a refusal pointed at is gone.
        Refresh();
    }
    public bool IsEmpty => entries.Count == 0;
    public bool MoveRow(int stepBy)
    {
        if (entries.Count == 0 || editing != EditKind.None || pickingLotFor != null) return false;
        focused = Math.Clamp(focused + Math.Sign(stepBy), 0, entries.Count - 1);
        RebuildRows();
        Notify(nameof(CanEditFocused));
        return true;
    }

    /// <summary>Focus the row under the pointer, so the next keystroke acts on the row the
    /// seller is looking at.</summary>
    public void FocusRow(Guid uid)
    {
        int index = entries.FindIndex(each => each.Uid == uid);
        if (index < 0 || editing != EditKind.None || pickingLotFor != null) return;
        focused = index;
        RebuildRows();
        Notify(nameof(CanEditFocused));
    }
    public bool CanEditFocused => entries.Count > 0 && !busy && editing == EditKind.None
        && pickingLotFor == null;
    public void SetReason(Guid uid, string reason)
    {
        Entry? entry = entries.FirstOrDefault(each => each.Uid == uid);
        if (entry == null) return;
        entry.Reason = reason ?? string.Empty;
        // A reason whose name matches no configured reason, compared ignoring case, leaves the
        // line with no disposition.
        entry.Disposition = null;
        foreach (SaleReturnReason each in reasons)
            if (string.Equals(each.Name, entry.Reason, StringComparison.OrdinalIgnoreCase))
            {
                entry.Disposition = each.Disposition;
                break;
            }

        ClearNotice();
        // A lot-tracked line headed anywhere but the written-off bucket needs a lot; the asker
        // runs once per line.
        if (entry.Hit.TracksLots && entry.Disposition != ReturnDisposition.WriteOff && !entry.LotAsked)
        {
            entry.LotAsked = true;
            Run(OpenLotPickerAsync(entry));
            return;
        }
        Refresh();
    }
    public string ReasonOf(Guid uid) => entries.FirstOrDefault(each => each.Uid == uid)?.Reason ?? string.Empty;
    public void ChangeReason()
    {
        if (!CanEditFocused || focused >= entries.Count) return;
        entries[focused].LotAsked = false;      // A fresh pick may get a fresh ask.
        ReasonRequested?.Invoke(this, entries[focused].Uid);
    }

    /// <summary>Quantity or refund price, edited in place.</summary>
    public bool IsEditing => editing != EditKind.None;
    public bool IsEditingPrice => editing == EditKind.Price;
    public string EditText
    {
        get => editText;
        set
        {
            editText = value ?? string.Empty;
            // Any keystroke clears the previous error.
            editError = string.Empty;
            Notify(nameof(EditText));
            Notify(nameof(EditError));
            Notify(nameof(HasEditError));
        }
    }
    public string EditError => editError;
    public bool HasEditError => editError.Length > 0;
    public IInputRule EditRule =>
        editing == EditKind.Quantity && focused < entries.Count
            ? InputRules.Quantity(formatter.Profile, entries[focused].Quantity.Unit)
            : InputRules.Money(formatter.Profile);

    /// <summary>The lot chip is offered only on a line whose product is tracked — a product with
    /// no tracking at all has nothing to choose, and the seller is not asked.</summary>
    public bool FocusedTracksLots => focused >= 0 && focused < entries.Count && entries[focused].Hit.TracksLots;

    /// <summary>Reopen the picker for the focused line, whichever bucket it is in.</summary>
    public void ChangeLot()
    {
        if (!CanEditFocused || !FocusedTracksLots) return;
        Run(OpenLotPickerAsync(entries[focused]));
    }
    public void EditQuantity() => OpenEdit(EditKind.Quantity);
    public void EditPrice() => OpenEdit(EditKind.Price);
    private void OpenEdit(EditKind kind)
    {
        if (!CanEditFocused || focused >= entries.Count) return;
        Entry entry = entries[focused];
        editing = kind;
        editError = string.Empty;
        editText = kind == EditKind.Price
            ? formatter.AmountPlain(entry.UnitPrice)
            : formatter.QuantityPlain(entry.Quantity);
        Refresh();
    }
    /// <summary>
    /// Takes the figure typed for the focused line: a quantity above zero in the line's unit, or a refund price
    /// no higher than what the item may be refunded at. A figure that does not read, or breaks the rule, stays
    /// in the box with the reason; false until one is taken.
    /// </summary>
    public bool ApplyEdit()
    {
        if (editing == EditKind.None || focused < 0 || focused >= entries.Count) return false;
        Entry entry = entries[focused];
        string typed = editText.Trim();
        if (editing == EditKind.Quantity)
        {
            if (EditRule is not NumericRule rule || !rule.TryRead(typed, out decimal count) || count <= 0m)
            {
                editError = localiser.Text(NoReceiptStringKeys.ErrorQuantity);
                Refresh();
                return false;
            }
            entry.Quantity = Quantity.FromDecimal(count, entry.Quantity.Unit);
        }
        else
        {
            if (!formatter.TryParseAmount(typed, out Money price) || price.ScaledUnits <= 0)
            {
                editError = localiser.Text(NoReceiptStringKeys.ErrorPrice);
                Refresh();
                return false;
            }
            if (price > entry.Cap)
            {
                editError = localiser.Text(NoReceiptStringKeys.ErrorPriceAbove);
                Refresh();
                return false;
            }
            entry.UnitPrice = price;
        }
        editing = EditKind.None;
        editText = string.Empty;
        editError = string.Empty;
        Refresh();
        return true;
    }

    public bool CancelEdit()
    {
        if (editing == EditKind.None) return false;
        editing = EditKind.None;
        editText = string.Empty;
        editError = string.Empty;
        Refresh();
        return true;
    }

    /// <summary>Opens the lot picker for the line, or — when the catalogue records no lot for
    /// the product — leaves the line without a lot.</summary>
    private async Task OpenLotPickerAsync(Entry entry)
    {
        IReadOnlyList<NoReceiptLot> loaded = await actions.Lots(entry.Hit.ProductUid).ConfigureAwait(true);
        lots = [.. loaded];
        // With no lots on record the picker never opens, and pickingLotFor stays null, so the grid
        // stays usable.
        if (lots.Count == 0) { entry.Lot = null; Refresh(); return; }
        pickingLotFor = entry.Uid;
        selectedLot = 0;
        Refresh();
    }
    public bool MoveLot(int stepBy)
    {
        if (pickingLotFor == null) return false;
        // The upper bound is lots.Count, not lots.Count minus one, because the extra "unknown lot"
        // row sits at that index.
        selectedLot = Math.Clamp(selectedLot + Math.Sign(stepBy), 0, lots.Count);
        RebuildLots();
        return true;
    }
    public void ChooseLot() => ChooseLotAt(selectedLot);
    public void ChooseLotAt(int index)
    {
        if (pickingLotFor is not { } uid) return;
        Entry? entry = entries.FirstOrDefault(each => each.Uid == uid);
        if (entry == null) return;
        // Any index outside the loaded lots, including the sentinel, clears the line's lot.
        entry.Lot = index >= 0 && index < lots.Count ? lots[index] : null;
        pickingLotFor = null;
        lots = [];
        Refresh();
    }

    /// <summary>Escape: the line returns to the grid with no lot.</summary>
    public bool CancelLot()
    {
        if (pickingLotFor == null) return false;
        // Passing lots.Count picks the sentinel index, which ChooseLotAt turns into a null lot.
        ChooseLotAt(lots.Count);                        // The "Unknown lot" sentinel row.
        return true;
    }

    /// <summary>The customer decides the prices the lines are quoted at, so a change of customer
    /// requotes every line.</summary>
    public bool CanChooseCustomer => !busy && actions.PickCustomer != null;
    public void ChooseCustomer()
    {
        if (!CanChooseCustomer) return;
        actions.PickCustomer?.Invoke(chosen =>
        {
            // An empty uid from the picker means no customer, which blocks review until a customer
            // is chosen.
            customer = chosen.Uid == Guid.Empty ? null : chosen;
            ClearNotice();
            // The cap depends on the customer, so every line is quoted again after a change.
            Run(RequoteAsync());
        });
    }
    private async Task RequoteAsync()
    {
        foreach (Entry each in entries)
        {
            NoReceiptQuoteAnswer quote = await actions.Quote(each.Hit, customer?.Uid ?? Guid.Empty).ConfigureAwait(true);
            // A line the new customer cannot be quoted for keeps its old price and cap rather than
            // being dropped.
            if (!quote.Priced) continue;
            // Read before the cap is overwritten, because the comparison needs the old cap.
            bool wasAtCap = each.UnitPrice == each.Cap;
            each.Cap = quote.TodaysUnitPrice;
            // A line already at its cap follows the new cap whichever way it moves; a lowered
            // price is kept only while it stays at or below the new cap, otherwise it is pulled
            // down to it. For example, a price lowered to 8 stays at 8 when the cap moves from 10
            // to 12, but becomes 6 when the cap drops to 6.
            if (!wasAtCap && each.UnitPrice.ScaledUnits <= each.Cap.ScaledUnits) continue;
            each.UnitPrice = each.Cap;
        }
        Refresh();
    }
    public string WarningText { get; private set; } = string.Empty;
    public bool HasWarning => WarningText.Length > 0;
    public void SetWarning(string text)
    {
        WarningText = text ?? string.Empty;
        Notify(nameof(WarningText));
        Notify(nameof(HasWarning));
    }
    public void Review()
    {
        if (CanReview)
        {
            ReviewRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        // When the form is not yet complete, say which part is missing.
        if (customer == null && entries.Count > 0)
            ShowNotice(localiser.Text(NoReceiptStringKeys.NeedsCustomer), isProblem: true);
        else if (customer is { Phone.Length: 0 })
            ShowNotice(localiser.Text(NoReceiptStringKeys.NeedsPhone), isProblem: true);
        else if (entries.Any(each => each.Reason.Length == 0))
            ShowNotice(localiser.Text(SalesReturnStringKeys.ReasonRequired), isProblem: true);
    }
    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public bool IsNoticeProblem => noticeIsProblem;

    /// <summary>Said in the banner under the search bar.</summary>
    public void ShowNotice(string text, bool isProblem = true)
    {
        notice = text ?? string.Empty;
        noticeIsProblem = isProblem;
        Refresh();
    }
    private void ClearNotice()
    {
        notice = string.Empty;
        noticeIsProblem = true;
    }
    /// <summary>
    /// Fire and forget: the task's failures are turned into a notice by RunAsync, so it is not
    /// awaited.
    /// </summary>
    private void Run(Task work) => _ = RunAsync(work);
    private async Task RunAsync(Task work)
    {
        // Busy stays set for as long as the work runs, which blocks Submit, AddAt, editing and
        // choosing a customer.
        busy = true;
        Refresh();
        try
        {
            await work.ConfigureAwait(true);
        }
        catch (Exception source) when (source is not OperationCanceledException)
        {
            ShowNotice(localiser.Text(ReturnFlowStringKeys.ActionFailed), isProblem: true);
        }
        finally
        {
            busy = false;
            Refresh();
        }
    }

    protected override void Resolve()
    {
        ScanHint = localiser.Text(NoReceiptStringKeys.ScanHint);
        ScanName = localiser.Text(NoReceiptStringKeys.ScanName);
        ItemColumn = localiser.Text(NoReceiptStringKeys.ColumnItem);
        QuantityColumn = localiser.Text(NoReceiptStringKeys.ColumnQuantity);
        RefundEachColumn = localiser.Text(NoReceiptStringKeys.ColumnRefundEach);
        AmountColumn = localiser.Text(NoReceiptStringKeys.ColumnAmount);
        EmptyText = localiser.Text(NoReceiptStringKeys.EmptyTable);
        QuantityLabel = localiser.Text(NoReceiptStringKeys.ButtonQuantity);
        RefundPriceLabel = localiser.Text(NoReceiptStringKeys.ButtonRefundPrice);
        ReasonLabel = localiser.Text(NoReceiptStringKeys.ButtonReason);
        DeleteLabel = localiser.Text(NoReceiptStringKeys.ButtonDelete);
        LotLabel = localiser.Text(NoReceiptStringKeys.ButtonLot);
        LotUseLabel = localiser.Text(NoReceiptStringKeys.LotUse);
        ApplyLabel = localiser.Text(NoReceiptStringKeys.ButtonApply);
        CancelLabel = localiser.Text(NoReceiptStringKeys.ButtonCancel);
        EscapeKeystroke = localiser.Text(StringKeys.SalesKeyEscape);
        EnterKeystroke = localiser.Text(StringKeys.SalesKeyEnter);
        DeleteKeystroke = localiser.Text(StringKeys.SalesKeyDelete);
        ReviewLabel = localiser.Text(NoReceiptStringKeys.ButtonReview);
        BannerTitle = localiser.Text(NoReceiptStringKeys.BannerTitle);
        BannerDetail = localiser.Text(NoReceiptStringKeys.BannerDetail);
        RefundValueLabel = localiser.Text(NoReceiptStringKeys.RefundValue);
        TaxLabel = localiser.Text(NoReceiptStringKeys.TaxLabel);
        TaxText = localiser.Text(NoReceiptStringKeys.TaxNotReversed);
        CurrencyAffix = formatter.Profile.Decoration.Affix;
        LotTitle = localiser.Text(NoReceiptStringKeys.LotTitle);
        CustomerButtonLabel = localiser.Text(customer == null
            ? NoReceiptStringKeys.CustomerChoose : NoReceiptStringKeys.CustomerChange);
        CustomerCaption = customer is { Phone.Length: > 0 }
            ? localiser.Text(NoReceiptStringKeys.CustomerCaptionPhone, new Dictionary<string, string> { ["phone"] = customer.Value.Phone })
            : localiser.Text(NoReceiptStringKeys.CustomerCaption);
        CustomerText = customer is { Name.Length: > 0 } ? customer.Value.Name : localiser.Text(NoReceiptStringKeys.CustomerNone);
        CustomerDetail = customer is { Phone.Length: 0 }
            ? localiser.Text(NoReceiptStringKeys.NeedsPhone)
            : customer == null
                ? localiser.Text(NoReceiptStringKeys.CustomerNeeded) : string.Empty;
        EditCaption = editing switch
        {
            EditKind.Quantity => localiser.Text(NoReceiptStringKeys.EditQuantityCaption),
            EditKind.Price when focused < entries.Count => localiser.Text(NoReceiptStringKeys.EditPriceCaption,
                new Dictionary<string, string> { ["today"] = formatter.AmountPlain(entries[focused].Cap) }),
            _ => string.Empty
        };
        RebuildHits();
        RebuildRows();
        RebuildLots();
        ResolveDevice();
        ResolveFigures();
        // Shown only after a real search for a non-empty term that found neither products nor a
        // device.
        EmptySearchText = searched && hits.Count == 0 && device == null && searchedTerm.Length > 0
            ? localiser.Text(NoReceiptStringKeys.SearchEmpty, new Dictionary<string, string> { ["term"] = searchedTerm })
            : string.Empty;
    }

    private void ResolveDevice()
    {
        if (device == null)
        {
            DeviceTitle = DeviceDetail = DeviceActionLabel = string.Empty;
            return;
        }
        if (device.Kind == NoReceiptDeviceKind.SoldHere)
        {
            DeviceTitle = localiser.Text(NoReceiptStringKeys.DeviceSoldTitle);
            DeviceDetail = localiser.Text(NoReceiptStringKeys.DeviceSoldDetail, new Dictionary<string, string>
            {
                ["device"] = device.DeviceName,
                ["sale"] = device.SaleNumber,
                ["customer"] = device.CustomerName is { Length: > 0 } name ? name : localiser.Text(NoReceiptStringKeys.WalkIn)
            });
            DeviceActionLabel = localiser.Text(NoReceiptStringKeys.DeviceSoldAction);
            return;
        }
        DeviceTitle = localiser.Text(NoReceiptStringKeys.DeviceUnknownTitle);
        DeviceDetail = localiser.Text(NoReceiptStringKeys.DeviceUnknownDetail, new Dictionary<string, string>
        {
            ["code"] = device.Code
        });
        DeviceActionLabel = localiser.Text(NoReceiptStringKeys.DeviceUnknownAction);
    }

    private void ResolveFigures()
    {
        int items = 0;
        // Each line counts as at least one item. Whole units are found by integer division of the
        // millionths, so 2_500_000 counts as 2 and 500_000 counts as 1.
        foreach (Entry each in entries) items += (int)Math.Max(1, each.Quantity.ScaledUnits / 1_000_000L);
        string lines = localiser.Plural(NoReceiptStringKeys.LinesCount, entries.Count, new Dictionary<string, string>
        {
            ["count"] = formatter.Count(entries.Count)
        });
        ItemsText = localiser.Plural(NoReceiptStringKeys.ItemsSummary, items, new Dictionary<string, string>
        {
            ["count"] = formatter.Count(items),
            ["lines"] = lines
        });
        GoodsText = formatter.AmountPlain(Total);
        TotalText = formatter.AmountPlain(Total);
    }

    private void RebuildHits()
    {
        Hits.Clear();
        for (int i = 0; i < hits.Count; i++)
        {
            NoReceiptHit hit = hits[i];
            Hits.Add(new NoReceiptHitRow(i, hit.Name, hit.Detail, hit.Price is { } price ? formatter.AmountPlain(price) : string.Empty, i == selectedHit));
        }
        Notify(nameof(HasHits));
    }

    private void RebuildLots()
    {
        LotRows.Clear();
        if (pickingLotFor == null) return;          // Nothing to show when the asker is not open.
        for (int i = 0; i < lots.Count; i++)
        {
            NoReceiptLot lot = lots[i];
            string detail = lot.ExpiresOn is { } date
                ? localiser.Text(lot.IsExpired ? NoReceiptStringKeys.LotExpired : NoReceiptStringKeys.LotValidUntil,
                    new Dictionary<string, string> { ["date"] = formatter.BusinessDate(date) })
                : localiser.Text(NoReceiptStringKeys.LotNoDate);
            LotRows.Add(new NoReceiptLotRow(i, lot.Number, detail, lot.IsExpired, i == selectedLot));
        }
        // The "I don't know which lot" escape — the line returns with no lot.
        LotRows.Add(new NoReceiptLotRow(lots.Count, localiser.Text(NoReceiptStringKeys.LotUnknown),
            localiser.Text(NoReceiptStringKeys.LotUnknownDetail), false, selectedLot == lots.Count));
    }

    private void RebuildRows()
    {
        Rows.Clear();
        for (int i = 0; i < entries.Count; i++)
        {
            Entry each = entries[i];
            // The row shows today's figure only when the refund price is below the cap.
            bool belowToday = each.UnitPrice.ScaledUnits < each.Cap.ScaledUnits;

            // A tracked line headed for the shelf without a valid lot goes to the damaged bucket.
            ReturnDisposition? translated = each.Disposition;
            // A lot counts as valid only when one is chosen and it is not expired; a missing or
            // expired lot moves a shelf-bound tracked line to damaged for display.
            if (translated == ReturnDisposition.Sellable && each.Hit.TracksLots && each.Lot is not { IsExpired: false })
                translated = ReturnDisposition.Quarantine;
            string destination = translated switch
            {
                ReturnDisposition.Sellable => localiser.Text(NoReceiptStringKeys.DestinationShelf),
                ReturnDisposition.Quarantine => localiser.Text(NoReceiptStringKeys.DestinationDamaged),
                ReturnDisposition.WriteOff => localiser.Text(NoReceiptStringKeys.DestinationWrittenOff),
                _ => string.Empty
            };
            string lot = each.Lot is { } chosen
                ? localiser.Text(NoReceiptStringKeys.LotChip, new Dictionary<string, string> { ["lot"] = chosen.Number })
                : each.Hit.TracksLots && each.LotAsked
                    ? localiser.Text(NoReceiptStringKeys.LotChipUnknown) : string.Empty;
            Rows.Add(new NoReceiptRowViewModel(
                each.Uid,
                i + 1,
                each.Hit.Name,
                formatter.QuantityPlain(each.Quantity),
                formatter.AmountPlain(each.UnitPrice),
                belowToday
                    ? localiser.Text(NoReceiptStringKeys.TodayFigure, new Dictionary<string, string>
                    {
                        ["today"] = formatter.AmountPlain(each.Cap)
                    })
                    : localiser.Text(NoReceiptStringKeys.TodaysPrice),
                formatter.AmountPlain(Line(each)),
                each.Reason.Length > 0 ? each.Reason : string.Empty,
                destination,
                translated == ReturnDisposition.Sellable,
                belowToday,
                lot,
                i == focused));
        }
        Notify(nameof(IsEmpty));
        Notify(nameof(FocusedTracksLots));
    }

    /// <summary>The product name of the line with the given uid.</summary>
    public string NameOf(Guid uid) => entries.FirstOrDefault(each => each.Uid == uid)?.Hit.Name ?? string.Empty;

    /// <summary>The product name of the line at the given position.</summary>
    public string NameOfLine(int index) => index >= 0 && index < entries.Count ? entries[index].Hit.Name : string.Empty;
    private static Money Line(Entry each) => ReturnProportion.OfStatedPrice(each.Quantity, each.UnitPrice);

    private enum EditKind { None, Quantity, Price }
}
