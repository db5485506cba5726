using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of the device panel — one powered unit.</summary>
[EditionFeature(Feature.InventoryTracking)]
public sealed class DeviceCaptureRowViewModel : INotifyPropertyChanged
{
    private int number;
    private bool pta;
    private bool ptaIsDefault;
    private bool carrier;
    private bool locksCleared;
    private bool isOpen;
    private DeviceConditionChoice? conditionOverride;
    private DeviceCaptureRowState state = DeviceCaptureRowState.Incomplete;
    private string statusText = string.Empty;
    private string explanation = string.Empty;
    private string actionText = string.Empty;
    private string secondActionText = string.Empty;
    private DeviceCodeVerdict? verdict;
    private StatusTone statusTone;
    private Guid? readmitUid;
    private bool showsSecond;
    private bool showsConditionFacts;
    private bool showsPta;
    private bool showsCarrier;
    private bool showsLocks;
    private bool showsNote;
    private bool showsWarranty;
    private bool showsStarted;
    private bool isForm;
    private bool warrantyLeft;
    private bool locksRequired;
    private bool pricedPerDevice;
    private IReadOnlyList<DeviceCodeLineView> serialLines = Array.Empty<DeviceCodeLineView>();
    private IReadOnlyList<DeviceCodeLineView> secondLines = Array.Empty<DeviceCodeLineView>();
    private IReadOnlySet<string> readmitCodes = new HashSet<string>(StringComparer.Ordinal);

    internal IReadOnlyDictionary<string, DateOnly> PrefilledEnds { get; set; } =
        new Dictionary<string, DateOnly>();

    /// <summary>The day each cover came to an end, one box per cover the shop draws.</summary>
    public ObservableCollection<CoverEndBox> CoverEnds { get; } = new();

    /// <summary>One box per cover this shop puts a start day on.</summary>
    public ObservableCollection<CoverEndBox> CoverStarts { get; } = new();

    /// <summary>An end day taught for a cover, kept across a refresh. Keyed by the cover
    /// name, which is stable where the box is not.</summary>
    private readonly Dictionary<string, DateOnly> pendingEnds = new(StringComparer.Ordinal);

    /// <summary>The same for a start day.</summary>
    private readonly Dictionary<string, DateOnly> pendingStarts = new(StringComparer.Ordinal);

    internal IReadOnlyDictionary<string, DateOnly> PendingEnds => pendingEnds;
    internal IReadOnlyDictionary<string, DateOnly> PendingStarts => pendingStarts;

    internal DeviceCaptureRowViewModel(
        DeviceCapturePanelViewModel panel, InputField serial, InputField second,
        InputField battery, InputField cycles, InputField price,
        InputField minPrice, InputField cost,
        InputField note, string removeName, string openName)
    {
        Panel = panel;
        SerialField = serial;
        SecondField = second;
        BatteryField = battery;
        CyclesField = cycles;
        PriceField = price;
        MinPriceField = minPrice;
        CostField = cost;
        NoteField = note;
        RemoveName = removeName;
        OpenName = openName;
        foreach (var field in new[] { serial, second })
            field.PropertyChanged += OnCodeChanged;
        foreach (var field in new[] { battery, cycles, price, minPrice, cost, note })
            field.PropertyChanged += OnValueChanged;
        // Cost is hooked twice: OnValueChanged handles IsEmpty and Changed, and this handler
        // handles cost-box visibility.
        cost.PropertyChanged += OnCostTyped;
    }

    private void OnCostTyped(object? sender, PropertyChangedEventArgs e)
    {
        // A typed cost keeps the cost box shown, whether or not the row is priced per device.
        if (e.PropertyName == nameof(InputField.Text))
        {
            Notify(nameof(ShowsCostBox));
            Notify(nameof(ShowsDetail));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Fires when the row changes. The flag is true only when a code field changed,
    /// because only a code can make another row repeat.</summary>
    internal event EventHandler<bool>? Changed;

    /// <summary>The row's ordinal, kept contiguous by the panel.</summary>
    public int Number
    {
        get => number;
        internal set => Set(ref number, value);
    }

    public DeviceCapturePanelViewModel Panel { get; }

    public InputField SerialField { get; }
    public InputField SecondField { get; }
    public InputField BatteryField { get; }
    public InputField CyclesField { get; }
    public InputField PriceField { get; }
    public InputField MinPriceField { get; }
    public InputField CostField { get; }

    internal Money? CarriedCost { get; set; }
    public InputField NoteField { get; }

    public string RemoveName { get; }
    public string OpenName { get; }

    public bool Pta
    {
        get => pta;
        set
        {
            // Raised only on a real change, so setting the same answer again does not re-check the
            // panel.
            if (Set(ref pta, value))
            {
                Notify(nameof(IsEmpty));
                Changed?.Invoke(this, false);
            }
        }
    }

    /// <summary>Sets the starting PTA answer without raising a change. A default answer does
    /// not count as something entered.</summary>
    internal void StartPta(bool defaultsApproved)
    {
        // Both fields are written directly, so neither PropertyChanged nor Changed fires.
        pta = defaultsApproved;
        ptaIsDefault = defaultsApproved;
    }

    public bool Carrier
    {
        get => carrier;
        set
        {
            if (Set(ref carrier, value))
            {
                Notify(nameof(IsEmpty));
                Changed?.Invoke(this, false);
            }
        }
    }

    public bool LocksCleared
    {
        get => locksCleared;
        set
        {
            if (Set(ref locksCleared, value))
            {
                Notify(nameof(IsEmpty));
                Changed?.Invoke(this, false);
            }
        }
    }

    /// <summary>Whether the row is expanded to show its detail.</summary>
    public bool IsOpen
    {
        get => isOpen;
        set
        {
            // Open state feeds both ShowsDetail and ShowsPriceBoxes, so both are refreshed.
            if (!Set(ref isOpen, value)) return;
            Notify(nameof(ShowsDetail));
            Notify(nameof(ShowsPriceBoxes));
        }
    }

    /// <summary>The price boxes show when the row is open or priced per device, and only where
    /// the panel shows row prices.</summary>
    public bool ShowsPriceBoxes => (IsOpen || pricedPerDevice) && Panel.ShowsRowPrices;

    /// <summary>Whether this row is priced per device, which keeps its price and cost boxes
    /// shown.</summary>
    public bool PricedPerDevice
    {
        get => pricedPerDevice;
        internal set
        {
            // Pricing per device changes price box, cost box and detail visibility together.
            if (!Set(ref pricedPerDevice, value)) return;
            Notify(nameof(ShowsPriceBoxes));
            Notify(nameof(ShowsCostBox));
            Notify(nameof(ShowsDetail));
        }
    }

    /// <summary>The per-device cost box, shown where the panel shows row costs and the row is
    /// priced per device or already holds a cost.</summary>
    public bool ShowsCostBox =>
        Panel.ShowsRowCosts && (pricedPerDevice || CostField.Text.Trim().Length > 0);

    /// <summary>The cost box's greyed sample.</summary>
    public string CostPlaceholder => Panel.CostPlaceholder(false);

    /// <summary>The price box's greyed sample.</summary>
    public string PricePlaceholder => Panel.RowPricePlaceholder(false);

    /// <summary>The minimum price box's greyed sample.</summary>
    public string MinPricePlaceholder => Panel.RowPricePlaceholder(true);

    internal void RefreshPlaceholders()
    {
        Notify(nameof(PricePlaceholder));
        Notify(nameof(MinPricePlaceholder));
        Notify(nameof(CostPlaceholder));
    }

    /// <summary>The condition grade chosen by hand.</summary>
    public DeviceConditionChoice? ConditionOverride
    {
        get => conditionOverride;
        set
        {
            // Compared with the nullable default comparer, so moving from null to a choice, or
            // back to null, counts as a change.
            if (!EqualityComparer<DeviceConditionChoice?>.Default.Equals(conditionOverride, value))
            {
                conditionOverride = value;
                Notify(nameof(ConditionOverride));
                // IsChanged derives from conditionOverride, so it is refreshed with it.
                Notify(nameof(IsChanged));
                Changed?.Invoke(this, false);
            }
        }
    }

    /// <summary>Whether a condition grade was chosen by hand.</summary>
    public bool IsChanged => conditionOverride != null;

    public bool ShowsSecond
    {
        get => showsSecond;
        internal set => Set(ref showsSecond, value);
    }

    public bool ShowsConditionFacts
    {
        get => showsConditionFacts;
        internal set
        {
            if (Set(ref showsConditionFacts, value)) Notify(nameof(ShowsDetail));
        }
    }

    public bool ShowsPta
    {
        get => showsPta;
        internal set
        {
            if (Set(ref showsPta, value)) Notify(nameof(ShowsDetail));
        }
    }

    public bool ShowsCarrier
    {
        get => showsCarrier;
        internal set
        {
            if (Set(ref showsCarrier, value)) Notify(nameof(ShowsDetail));
        }
    }

    public bool LocksRequired
    {
        get => locksRequired;
        internal set => Set(ref locksRequired, value);
    }

    /// <summary>The serial field's code lines.</summary>
    public IReadOnlyList<DeviceCodeLineView> SerialLines => serialLines;

    public bool HasSerialLines => serialLines.Count > 0;

    /// <summary>The second field's code lines.</summary>
    public IReadOnlyList<DeviceCodeLineView> SecondLines => secondLines;

    public bool HasSecondLines => secondLines.Count > 0;

    internal void SetCodeLines(
        IReadOnlyList<DeviceCodeLineView> serial, IReadOnlyList<DeviceCodeLineView> second)
    {
        serialLines = serial;
        secondLines = second;
        Notify(nameof(SerialLines));
        Notify(nameof(HasSerialLines));
        Notify(nameof(SecondLines));
        Notify(nameof(HasSecondLines));
    }

    public bool ShowsLocks
    {
        get => showsLocks;
        internal set
        {
            if (Set(ref showsLocks, value)) Notify(nameof(ShowsDetail));
        }
    }

    public bool ShowsNote
    {
        get => showsNote;
        internal set
        {
            if (Set(ref showsNote, value)) Notify(nameof(ShowsDetail));
        }
    }

    /// <summary>Anything at all to expand the row for.</summary>
    public bool ShowsDetail => IsOpen || ShowsPriceBoxes || ShowsCostBox || ShowsConditionFacts || ShowsPta
        || ShowsCarrier || ShowsLocks || ShowsNote || ShowsEnds || ShowsStarted;

    public bool ShowsWarranty
    {
        get => showsWarranty;
        internal set
        {
            // The tick, the end boxes and detail all depend on showsWarranty.
            if (Set(ref showsWarranty, value))
            {
                Notify(nameof(ShowsTick));
                Notify(nameof(ShowsEnds));
                Notify(nameof(ShowsDetail));
            }
        }
    }

    public bool IsForm
    {
        get => isForm;
        internal set
        {
            // ShowsTick and ShowsEnds both read isForm. ShowsDetail is raised too because
            // ShowsEnds feeds it.
            if (Set(ref isForm, value))
            {
                Notify(nameof(ShowsTick));
                Notify(nameof(ShowsEnds));
                Notify(nameof(ShowsDetail));
            }
        }
    }

    /// <summary>The warranty tick shows only on a form where the panel records warranty.</summary>
    public bool ShowsTick => showsWarranty && isForm;

    public bool WarrantyLeft
    {
        get => warrantyLeft;
        set
        {
            if (Set(ref warrantyLeft, value))
            {
                // Unticking drops every end day and the prefill source, so a hidden date is never
                // sent.
                if (!value)
                {
                    ClearEnds();
                    PrefilledFrom = null;
                }
                Notify(nameof(ShowsEnds));
                Notify(nameof(ShowsDetail));
                Notify(nameof(IsEmpty));
                Changed?.Invoke(this, false);
            }
        }
    }

    /// <summary>The end-day boxes show where warranty is recorded, and on a form only once the
    /// warranty is ticked.</summary>
    public bool ShowsEnds => showsWarranty && (!isForm || warrantyLeft);

    internal DateOnly? PrefilledFrom { get; set; }

    /// <summary>
    /// Setting the facts refreshes both sold texts every time, even when the value is equal.
    /// </summary>
    internal TalroVia.Application.Inventory.DeviceConflictFacts? Known
    {
        get => known;
        set
        {
            known = value;
            // Raised by name for a binding on the view side. This class declares no such property.
            Notify("HasSoldFor");
            Notify(nameof(SoldForText));
            Notify(nameof(SoldOnText));
        }
    }

    /// <summary>What the book holds for this unit, on the row — the amount and the day are two
    /// different facts.</summary>
    public string? SoldForText => Panel.SoldForAmount(known);

    public string? SoldOnText => Panel.SoldOnSentence(known);

    private TalroVia.Application.Inventory.DeviceConflictFacts? known;

    /// <summary>
    /// True as soon as one end box holds a value.
    /// </summary>
    internal bool HasEnds => CoverEnds.Any(box => box.HasValue);

    public bool ShowsStarted
    {
        get => showsStarted;
        internal set
        {
            if (Set(ref showsStarted, value)) Notify(nameof(ShowsDetail));
        }
    }

    internal bool HasStarts => CoverStarts.Any(box => box.HasValue);

    /// <summary>Draws one box per cover that takes a start day, keeping what was entered across
    /// a refresh.</summary>
    internal void SetStartBoxes(IReadOnlyList<CoverEndBox> boxes)
    {
        // Same early return as SetCoverBoxes.
        if (boxes.Count == 0 && CoverStarts.Count == 0) return;
        // Remembered start days are copied before pendingStarts is cleared below. A day read from
        // a drawn box overrides the remembered one.
        var carried = new Dictionary<string, DateOnly>(pendingStarts, StringComparer.Ordinal);
        var seen = new Dictionary<string, CoverEndBox>(StringComparer.Ordinal);
        pendingStarts.Clear();
        foreach (var box in CoverStarts)
        {
            // Unhooked so a dropped box stops firing OnCoverChanged.
            box.Changed -= OnCoverChanged;
            seen[box.CoverName] = box;
            if (box.TryRead(out var day) && day != null) carried[box.CoverName] = (DateOnly)day;
        }

        CoverStarts.Clear();
        foreach (var box in boxes)
        {
            if (carried.TryGetValue(box.CoverName, out var day)) box.Put(day);
            if (seen.TryGetValue(box.CoverName, out var older)) box.CarryFrom(older);
            box.Changed += OnCoverChanged;
            CoverStarts.Add(box);
        }
        Notify(nameof(IsEmpty));
    }

    /// <summary>Remembers start days for boxes that are not drawn yet.</summary>
    internal void RememberStarts(IReadOnlyDictionary<string, DateOnly> starts)
    {
        // Later calls overwrite earlier days for the same cover name.
        foreach (var (name, day) in starts) pendingStarts[name] = day;
    }

    /// <summary>Forgets every start day, remembered or entered, and the hint under it.</summary>
    internal void ClearStarts()
    {
        pendingStarts.Clear();
        foreach (var box in CoverStarts)
        {
            // Emptying a box raises its Changed, so IsEmpty and Changed follow through
            // OnCoverChanged.
            box.Put(null);
            box.Hint = string.Empty;
        }
    }

    /// <summary>Every start day entered, by cover name — nothing where start days are not
    /// shown.</summary>
    internal IReadOnlyDictionary<string, DateOnly> StartsToSend()
    {
        var starts = new Dictionary<string, DateOnly>(StringComparer.Ordinal);
        // Gated on showsStarted, so hidden start boxes send nothing.
        if (!showsStarted) return starts;
        foreach (var box in CoverStarts)
            if (box.TryRead(out var day) && day != null) starts[box.CoverName] = (DateOnly)day;
        return starts;
    }

    /// <summary>Draws one box per configured cover, carrying over what was entered, and on a
    /// form ticks the warranty once an end day is filled in so it can be shown.</summary>
    internal void SetCoverBoxes(IReadOnlyList<CoverEndBox> boxes)
    {
        // Nothing to draw and nothing drawn means nothing to carry, so no notifications are
        // raised.
        if (boxes.Count == 0 && CoverEnds.Count == 0) return;
        // Keep what was read, by cover name.
        var carried = new Dictionary<string, DateOnly>(pendingEnds, StringComparer.Ordinal);
        var carriedBoxes = new Dictionary<string, CoverEndBox>(StringComparer.Ordinal);
        foreach (var box in CoverEnds)
        {
            // The old boxes are unhooked before they are dropped, so a stale box can no longer
            // raise IsEmpty or Changed on this row.
            box.Changed -= OnCoverChanged;
            carriedBoxes[box.CoverName] = box;
            if (box.TryRead(out var day) && day != null)
                carried[box.CoverName] = (DateOnly)day;
        }

        CoverEnds.Clear();
        // This is cleared only after the copy above, so remembered days are used once and then
        // spent.
        pendingEnds.Clear();
        foreach (var box in boxes)
        {
            // The day is put before CarryFrom, which runs on the new box with the old box of the
            // same name.
            if (carried.TryGetValue(box.CoverName, out var day)) box.Put(day);
            if (carriedBoxes.TryGetValue(box.CoverName, out var old)) box.CarryFrom(old);
            box.Changed += OnCoverChanged;
            CoverEnds.Add(box);
        }
        // On a form, filling in an end day ticks the warranty so the date shows. The field is
        // written directly, not through WarrantyLeft, so no Changed is raised, and ClearEnds never
        // runs from here.
        if (isForm && HasEnds && !warrantyLeft)  // a date a template filled in must be shown, not hidden
        {
            warrantyLeft = true;
            Notify(nameof(WarrantyLeft));
            Notify(nameof(ShowsEnds));
            Notify(nameof(ShowsDetail));
        }
        Notify(nameof(IsEmpty));
    }

    /// <summary>Remembers a date a template just taught, for a box that is not drawn yet.</summary>
    internal void RememberEnds(IReadOnlyDictionary<string, DateOnly> ends)
    {
        foreach (var (name, day) in ends) pendingEnds[name] = day;
    }

    /// <summary>Fills each drawn cover box that has a day given, and marks it with the hint.</summary>
    internal void PrefillEnds(IReadOnlyDictionary<string, DateOnly> ends, string hint)
    {
        // Only boxes already drawn are filled. A cover with no box yet needs RememberEnds to keep
        // its day.
        foreach (var box in CoverEnds)
            if (ends.TryGetValue(box.CoverName, out var day))
            {
                box.Put(day);
                box.Hint = hint;
            }
    }

    /// <summary>Drops every end day, remembered or entered, and the hint under it.</summary>
    internal void ClearEnds()
    {
        pendingEnds.Clear();
        foreach (var box in CoverEnds)
        {
            box.Put(null);
            box.Hint = string.Empty;
        }
    }

    /// <summary>Every end the shop taught, by cover name, for a brand-new record — a shop that
    /// asks no cover gives nothing, because nothing was asked.</summary>
    internal IReadOnlyDictionary<string, DateOnly> EndsToSend()
    {
        var ends = new Dictionary<string, DateOnly>(StringComparer.Ordinal);
        // This is false on a form until the warranty is ticked, so an unticked form sends no ends
        // even if boxes hold days.
        if (!ShowsEnds) return ends;
        foreach (var box in CoverEnds)
            if (box.TryRead(out var day) && day != null) ends[box.CoverName] = (DateOnly)day;
        return ends;
    }

    /// <summary>
    /// A cover edit never causes a code repeat, so the flag is false.
    /// </summary>
    private void OnCoverChanged(object? sender, EventArgs e)
    {
        Notify(nameof(IsEmpty));
        Changed?.Invoke(this, false);
    }

    public DeviceCaptureRowState State => state;

    /// <summary>The codes' judgment, kept with the status text.</summary>
    internal DeviceCodeVerdict? Verdict => verdict;

    /// <summary>Set when this row re-admits a known serial.</summary>
    internal Guid? ReadmitUid => readmitUid;

    public string StatusText => statusText;
    public StatusTone StatusTone => statusTone;
    public bool HasStatus => statusText.Length > 0;

    /// <summary>The status's one-line reason.</summary>
    public string Explanation => explanation;
    public bool HasExplanation => explanation.Length > 0;

    /// <summary>What an unresolved row is asking for.</summary>
    public string ActionText => actionText;
    public string SecondActionText => secondActionText;
    public bool HasActions => actionText.Length > 0;
    /// <summary>
    /// Only the Left state asks the user to decide.
    /// </summary>
    public bool NeedsDecision => state == DeviceCaptureRowState.Left;

    /// <summary>Nothing entered yet.</summary>
    public bool IsEmpty =>
        SerialField.Text.Trim().Length == 0 &&
        SecondField.Text.Trim().Length == 0 &&
        BatteryField.Text.Trim().Length == 0 &&
        CyclesField.Text.Trim().Length == 0 &&
        PriceField.Text.Trim().Length == 0 &&
        MinPriceField.Text.Trim().Length == 0 &&
        CostField.Text.Trim().Length == 0 &&
        CarriedCost == null &&
        NoteField.Text.Trim().Length == 0 &&
        (ptaIsDefault || !pta) && !carrier && !locksCleared &&
        conditionOverride == null && !warrantyLeft && !HasEnds && !HasStarts;

    /// <summary>The row's codes, each code once.</summary>
    public IReadOnlyList<DeviceCode> Codes(DeviceCodeKind secondKind)
    {
        var result = new List<DeviceCode>();
        // Matched on code text alone, ordinal and case-sensitive. The first occurrence wins, so
        // serial-field codes come before second-field codes.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var code in CodesTyped(secondKind))
            if (seen.Add(code.Code)) result.Add(code);
        return result;
    }

    /// <summary>Every code typed, the serial field first, then the second field when shown.</summary>
    public IReadOnlyList<DeviceCode> CodesTyped(DeviceCodeKind secondKind)
    {
        var result = new List<DeviceCode>();
        // A customer's unit reads the first field as serials; otherwise each code's kind is
        // read from its shape.
        var first = Panel.FromCustomer
            ? DeviceCodes.Parse(DeviceCodeKind.SerialNumber, SerialField.Text).Codes
            : DeviceCodes.ParseMixed(SerialField.Text, false).Codes;
        result.AddRange(first);
        if (ShowsSecond)
            result.AddRange(DeviceCodes.Parse(secondKind, SecondField.Text).Codes);
        return result;
    }

    /// <summary>The codes this row stores, exact repeats of code and kind taken out.</summary>
    public IReadOnlyList<DeviceCode> CodesToSend(DeviceCodeKind secondKind)
    {
        var result = new List<DeviceCode>();
        // Duplicates are matched on code and kind together. The same text read once as a serial
        // and once as another kind is kept twice here, but only once by Codes, which matches on
        // text alone.
        var seen = new HashSet<(string, DeviceCodeKind)>();   // exact repeat and exact repeat only
        foreach (var code in CodesTyped(secondKind))
            if (seen.Add((code.Code, code.Kind))) result.Add(code);
        return result;
    }

    /// <summary>Whether the serial field holds an IMEI typed as a serial.</summary>
    public bool SerialHoldsImei() => DeviceCodes
        .Parse(DeviceCodeKind.SerialNumber, SerialField.Text).Codes
        .Any(code => DeviceCodes.IsImeiAsSerial(code.Code));

    public string? RepeatedCode(DeviceCodeKind secondKind)
    {
        // A customer's unit reads the first field as serials; otherwise each code's kind is
        // read from its shape.
        var first = Panel.FromCustomer ? DeviceCodeKind.SerialNumber : (DeviceCodeKind?)null;
        var repeat = FirstRepeat(Typed(first, SerialField.Text));
        // A repeat in the serial field is reported before one in the second field. The second
        // field is checked only while it is shown. Each field is checked on its own, so a code
        // appearing once in each is not a repeat here.
        return repeat ?? (ShowsSecond ? FirstRepeat(Typed(secondKind, SecondField.Text)) : null);
    }

    private static string? FirstRepeat(IEnumerable<string> typed)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return typed.FirstOrDefault(code => !seen.Add(code));
    }

    private static IEnumerable<string> Typed(DeviceCodeKind? kind, string text)
    {
        // Codes are comma separated. Blank items are skipped, and items that fail Check are
        // dropped instead of counted. Codes are compared in canonical form, so two spellings with
        // the same canonical form count as a repeat.
        foreach (var item in (text ?? string.Empty).Split(','))
        {
            var trimmed = item.Trim();
            if (trimmed.Length == 0) continue;
            // A null kind means each item's kind is read from its own shape.
            var effective = kind ?? DeviceCodes.KindOf(trimmed);
            if (DeviceCodes.Check(effective, trimmed) == null)
                yield return DeviceCodes.Canonical(effective, trimmed);
        }
    }

    /// <summary>Replaces the row's answer wholesale.</summary>
    internal void SetState(DeviceCaptureRowState next, string text, StatusTone tone,
        DeviceCodeVerdict? judged = null, string explained = "", string action = "", string secondAction = "")
    {
        // Every part of the answer is replaced. An argument left out resets to its default, so the
        // verdict goes null and explanation and actions go empty.
        state = next;
        statusText = text;
        statusTone = tone;
        verdict = judged;
        explanation = explained;
        actionText = action;
        secondActionText = secondAction;
        Notify(nameof(State));
        Notify(nameof(StatusText));
        Notify(nameof(StatusTone));
        Notify(nameof(HasStatus));
        Notify(nameof(Explanation));
        Notify(nameof(HasExplanation));
        Notify(nameof(ActionText));
        Notify(nameof(SecondActionText));
        Notify(nameof(HasActions));
        Notify(nameof(NeedsDecision));
    }

    /// <summary>Marks the row as a re-admission of a known serial.</summary>
    internal void SetReadmit(Guid serialUid)
    {
        readmitUid = serialUid;
        // Raised by name. The view binds it; this class declares no such member.
        Notify("IsReadmitted");
    }

    /// <summary>Drops the re-admission and the codes it was for.</summary>
    internal void ClearReadmit()
    {
        readmitUid = null;
        // A new set replaces the old one, so a set handed out earlier through ReadmitCodes keeps
        // its contents.
        readmitCodes = new HashSet<string>(StringComparer.Ordinal);
        Notify("IsReadmitted");
    }

    internal IReadOnlySet<string> ReadmitCodes => readmitCodes;

    /// <summary>
    /// Only the code text is kept, with ordinal matching. Kinds are dropped, so one text under two
    /// kinds is one entry.
    /// </summary>
    internal void RememberReadmitCodes(IEnumerable<DeviceCode> codes) =>
        readmitCodes = new HashSet<string>(codes.Select(code => code.Code), StringComparer.Ordinal);

    private void OnCodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only text edits count; other property changes on the field are ignored.
        if (e.PropertyName != nameof(InputField.Text)) return;
        Notify(nameof(IsEmpty));
        // True only here, because a code edit is the one change that can make another row repeat.
        Changed?.Invoke(this, true);
    }

    private void OnValueChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text)) return;
        Notify(nameof(IsEmpty));
        // False, because a value edit cannot cause a repeat on another row.
        Changed?.Invoke(this, false);
    }

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged. Setters use the result to skip
    /// their dependent notifications. The caller's member name is the property notified.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name!);
        return true;
    }

    private void Notify(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
