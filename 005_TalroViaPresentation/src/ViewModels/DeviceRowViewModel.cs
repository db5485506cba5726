using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One line in a device-entry table.</summary>
[EditionFeature(Feature.GoodsReceiving)]
public sealed class DeviceRowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// One shared empty list, handed out whenever the cover boxes are not placed in that spot, so
    /// no new list is built on each read.
    /// </summary>
    static readonly CoverEndBox[] NoBoxes = [];

    int number;
    bool pta = true;
    bool carrier;
    DeviceCodeVerdict? verdict;
    StatusTone statusTone = StatusTone.Neutral;
    bool showsSecond, showsConditionFacts, showsPta, showsCarrier;
    bool locksCleared;
    bool showsLocks;
    bool showsWarranty;
    bool showsStarted;
    bool coversInLine, coversInSecondRow;
    /// <summary>The group's price this line started from; compared against the typed price to
    /// tell whether the line follows it.</summary>
    string priceDefault = string.Empty;
    string result = string.Empty;
    /// <summary>Starts as incomplete and moves as the row is judged or the clerk decides something.</summary>
    DeviceRowState state = DeviceRowState.Incomplete;
    string statusText = string.Empty;
    string pricePlaceholder = string.Empty;
    /// <summary>The already-held serial the clerk cleared for selling again, with the product chosen for it.</summary>
    Guid? readmitUid;
    Guid? productOverride;
    int codeVersion;

    internal DeviceRowViewModel(
        DeviceGroupViewModel group,
        InputField serial, InputField second,
        InputField battery, InputField cycles, InputField price, InputField note,
        InputField minPrice, InputField cost)
    {
        Group = group;
        SerialField = serial;
        SecondField = second;
        BatteryField = battery;
        CyclesField = cycles;
        PriceField = price;
        NoteField = note;
        MinPriceField = minPrice;
        CostField = cost;
        // The row listens to every field it holds, so a change to any text can refresh the
        // emptiness, the price state and the Changed event.
        foreach (var field in new[] { serial, second, battery, cycles, price, note, minPrice, cost })
            field.PropertyChanged += OnFieldChanged;
    }

    public ObservableCollection<CoverEndBox> CoverEnds { get; } = [];

    public ObservableCollection<CoverEndBox> CoverStarts { get; } = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    internal event EventHandler<DeviceRowChange>? Changed;

    public DeviceGroupViewModel Group { get; }

    /// <summary>Counts the listed rows from one upward in screen order.</summary>
    public int Number
    {
        get => number;
        internal set
        {
            // An unchanged number raises nothing, so the labels are not redrawn for a no-op.
            if (number == value) return;
            number = value;
            Notify(nameof(Number));
            // The accessibility labels carry the number, so renumbering must redraw all of them.
            NotifyWords();
        }
    }

    /// <summary>The row's own box a focus request names: its serial or second code; none for the scan box, which
    /// belongs to the group.</summary>
    public InputField? BoxFor(DeviceFocusBox box) => box switch
    {
        DeviceFocusBox.Serial => SerialField,
        DeviceFocusBox.Second => SecondField,
        _ => null,
    };

    public InputField SerialField { get; }
    public InputField SecondField { get; }
    public InputField BatteryField { get; }
    public InputField CyclesField { get; }
    public InputField PriceField { get; }
    public InputField NoteField { get; }
    public InputField MinPriceField { get; }
    public InputField CostField { get; }

    /// <summary>The accessibility labels, numbered the way the screen numbers the row, so a reader
    /// can be told whose list it is reading.</summary>
    public string RemoveName => Group.RemoveNameOf(number);

    public string SerialName => Group.RowFieldName(Group.Words.SerialHeader, number);
    public string SecondName => Group.RowFieldName(Group.Words.SecondHeader, number);
    public string BatteryName => Group.RowFieldName(Group.Words.BatteryHeader, number);
    public string CyclesName => Group.RowFieldName(Group.Words.CyclesHeader, number);
    public string PtaName => Group.RowFieldName(Group.Words.PtaHeader, number);
    public string CarrierName => Group.RowFieldName(Group.Words.CarrierHeader, number);
    /// <summary>The tick that confirms the device's locks are cleared.</summary>
    public string LocksNameFor => Group.RowFieldName(Group.Words.LocksName, number);
    public string PriceName => Group.RowFieldName(Group.Words.PriceHeader, number);
    /// <summary>The lowest the row may sell for, when the format names one.</summary>
    public string MinPriceName => Group.RowFieldName(Group.Words.MinPriceLabel, number);
    /// <summary>Reuses the one word that names the same column on the count screen.</summary>
    public string CostName => Group.RowFieldName(Group.Words.CostColumn, number);
    public string NoteName => Group.RowFieldName(Group.Words.NoteLabel, number);

    /// <summary>Counts an edit of a judged field, so a message got while the format was
    /// disabled cannot strand a code the screen no longer reads.</summary>
    internal int CodeVersion => codeVersion;

    /// <summary>True while any value was typed.</summary>
    internal bool IsListed => !IsEmpty;

    /// <summary>Whether the row's state keeps the batch from being posted.</summary>
    internal bool BlocksPost =>
        state is DeviceRowState.Incomplete or DeviceRowState.Held or DeviceRowState.Left or DeviceRowState.Repeated;

    public bool Pta
    {
        get => pta;
        set
        {
            if (pta == value) return;
            pta = value;
            Notify(nameof(Pta));
            // The table's conditions never turn on it, so the code need not be judged again.
            Changed?.Invoke(this, DeviceRowChange.Fact);
        }
    }

    public bool Carrier
    {
        get => carrier;
        set
        {
            if (carrier == value) return;
            carrier = value;
            Notify(nameof(Carrier));
            Notify(nameof(IsEmpty));
            // Nothing about any code changes with it, so no text is judged again.
            Changed?.Invoke(this, DeviceRowChange.Fact);
        }
    }

    /// <summary>Whether the clerk has confirmed that the device's locks are cleared.</summary>
    public bool LocksCleared
    {
        get => locksCleared;
        set
        {
            if (locksCleared == value) return;
            locksCleared = value;
            Notify(nameof(LocksCleared));
            // The locks tick is a fact like the two ticks above it and raises no code judgement.
            Changed?.Invoke(this, DeviceRowChange.Fact);
        }
    }

    public bool ShowsLocks
    {
        get => showsLocks;
        internal set => Set(ref showsLocks, value, nameof(ShowsLocks));
    }

    public bool ShowsSecond
    {
        get => showsSecond;
        internal set => Set(ref showsSecond, value, nameof(ShowsSecond));
    }

    public bool ShowsConditionFacts
    {
        get => showsConditionFacts;
        internal set => Set(ref showsConditionFacts, value, nameof(ShowsConditionFacts));
    }

    public bool ShowsPta
    {
        get => showsPta;
        internal set => Set(ref showsPta, value, nameof(ShowsPta));
    }

    public bool ShowsCarrier
    {
        get => showsCarrier;
        internal set => Set(ref showsCarrier, value, nameof(ShowsCarrier));
    }

    /// <summary>The cover-end boxes, in line with the other fields; empty when the row keeps them apart.</summary>
    public IReadOnlyList<CoverEndBox> CoverEndsInLine => coversInLine ? CoverEnds : NoBoxes;

    /// <summary>The same fields stacked under the serial when they do not fit in one line.</summary>
    public IReadOnlyList<CoverEndBox> CoverEndsInSecondRow => coversInSecondRow ? CoverEnds : NoBoxes;

    internal void PlaceCovers(bool inLine, bool inSecondRow)
    {
        // Each place is notified on its own, so moving the boxes from one spot to the other
        // redraws both lists while an unchanged spot stays quiet.
        if (coversInLine != inLine)
        {
            coversInLine = inLine;
            Notify(nameof(CoverEndsInLine));
        }

        if (coversInSecondRow != inSecondRow)
        {
            coversInSecondRow = inSecondRow;
            Notify(nameof(CoverEndsInSecondRow));
        }
    }

    public bool ShowsWarranty
    {
        get => showsWarranty;
        internal set => Set(ref showsWarranty, value, nameof(ShowsWarranty));
    }

    /// <summary>Whether any cover end holds a value.</summary>
    internal bool HasEnds => CoverEnds.Any(b => b.HasValue);

    /// <summary>The hint shown in the price box while it is empty.</summary>
    public string PricePlaceholder
    {
        get => pricePlaceholder;
        internal set => Set(ref pricePlaceholder, value, nameof(PricePlaceholder));
    }

    internal void SetCoverBoxes(IReadOnlyList<CoverEndBox> boxes) => Replace(CoverEnds, boxes);

    public bool ShowsStarted
    {
        get => showsStarted;
        internal set => Set(ref showsStarted, value, nameof(ShowsStarted));
    }

    /// <summary>Whether any cover start holds a value.</summary>
    internal bool HasStarts => CoverStarts.Any(b => b.HasValue);

    internal void SetStartBoxes(IReadOnlyList<CoverEndBox> boxes) => Replace(CoverStarts, boxes);

    /// <summary>The start dates entered per cover; empty when the format shows no start boxes.</summary>
    internal IReadOnlyDictionary<string, DateOnly> StartsToSend()
    {
        var dates = new Dictionary<string, DateOnly>(StringComparer.Ordinal);
        // A hidden start box may still hold a date, so the format's flag decides and nothing
        // unseen is sent.
        if (!showsStarted) return dates;
        foreach (var box in CoverStarts)
            if (box.TryRead(out var value) && value is { } date)
                dates[box.CoverName] = date;
        return dates;
    }

    internal void ClearStarts()
    {
        foreach (var box in CoverStarts)
            box.Put(null);
    }

    /// <summary>Replaces the boxes while carrying values across, so a retyped list keeps what the
    /// clerk had already entered.</summary>
    void Replace(ObservableCollection<CoverEndBox> target, IReadOnlyList<CoverEndBox> boxes)
    {
        // Only dates that read cleanly are carried; text that does not parse carries over through
        // CarryFrom below.
        var carried = new Dictionary<string, DateOnly>();
        var previous = new Dictionary<string, CoverEndBox>(StringComparer.Ordinal);
        foreach (var box in target)
        {
            // The old boxes are unhooked first, so a box dropped from the list can no longer raise
            // changes on this row.
            box.Changed -= OnCoverChanged;
            previous[box.CoverName] = box;
            if (box.TryRead(out var value) && value is { } date) carried[box.CoverName] = date;
        }

        // The cover name is the key; a name given twice in the old list keeps its last box and
        // date.
        target.Clear();
        foreach (var box in boxes)
        {
            if (carried.TryGetValue(box.CoverName, out var date)) box.Put(date);
            // The text of the field that survives a retyping carries too, so a guess refreshed
            // as the clerk types does not snap back when the code changes.
            if (previous.TryGetValue(box.CoverName, out var prior)) box.CarryFrom(prior);
            // Every new box is hooked here, so a box that arrives without an old twin still
            // reports its edits.
            box.Changed += OnCoverChanged;
            target.Add(box);
        }

        // Carried or dropped dates can change whether the row counts as empty.
        Notify(nameof(IsEmpty));
    }

    /// <summary>The end dates entered per cover; empty when the format shows no warranty boxes.</summary>
    internal IReadOnlyDictionary<string, DateOnly> EndsToSend()
    {
        var ends = new Dictionary<string, DateOnly>(StringComparer.Ordinal);
        // Only when this format has boxes to mirror: without them nobody can see what is
        // being sent.
        if (!showsWarranty) return ends;
        foreach (var box in CoverEnds)
            if (box.TryRead(out var date) && date is { } end)
                ends[box.CoverName] = end;

        return ends;
    }

    internal void ClearEnds()
    {
        foreach (var box in CoverEnds)
            box.Put(null);
    }

    /// <summary>Carries dates typed under another code into this one's boxes by cover name — for
    /// when a retyped code lands back on the one that was already on the line.</summary>
    internal void PrefillEnds(IReadOnlyDictionary<string, DateOnly> ends)
    {
        foreach (var box in CoverEnds)
            if (ends.TryGetValue(box.CoverName, out var date)) box.Put(date);
    }

    void OnCoverChanged(object? sender, EventArgs e)
    {
        // A date alone can make an empty row listed, or a listed row empty.
        Notify(nameof(IsEmpty));
        // A date touches no code, so no decode is rebuilt and no name is read again.
        Changed?.Invoke(this, DeviceRowChange.Fact);
    }

    /// <summary>The group's price before the row is filled in; empty when the row stands alone or
    /// the group has no price at all.</summary>
    internal string PriceDefault
    {
        get => priceDefault;
        set
        {
            // No equality check here: the inherited state and the count are refreshed even when
            // the same default is set again.
            priceDefault = value;
            Notify(nameof(PriceInherited));
            Notify(nameof(ChangedCount));
        }
    }

    /// <summary>Whether the row takes the group's price: it is blank, or still holds what the
    /// group suggested. Rows the clerk retyped count as changed.</summary>
    public bool PriceInherited =>
        PriceField.Text.Trim().Length == 0 || string.Equals(PriceField.Text, priceDefault, StringComparison.Ordinal);

    /// <summary>Where the row stands now, kept in step with the judgement the moment it is made.</summary>
    public DeviceRowState State => state;

    /// <summary>The decode of the row's own code, taken as the code was shown.</summary>
    internal DeviceCodeVerdict? Verdict => verdict;

    /// <summary>The already-held serial the clerk cleared for selling again.</summary>
    internal Guid? ReadmitUid => readmitUid;

    /// <summary>The saleable product chosen for a cleared serial.</summary>
    internal Guid? ProductOverride => productOverride;

    public string StatusText => statusText;

    /// <summary>How the status text reads.</summary>
    public StatusTone StatusTone => statusTone;

    public bool HasStatus => statusText.Length > 0;

    /// <summary>The outcome of writing this line down, which only exists once the clerk asks.</summary>
    public string Result => result;

    public bool HasResult => result.Length > 0;

    /// <summary>Whether there is a decision still left to make.</summary>
    public bool NeedsDecision => state is DeviceRowState.Held or DeviceRowState.Repeated;

    /// <summary>Whether nothing useful has been typed, without counting the group's price.</summary>
    public bool IsEmpty =>
        SerialField.Text.Trim().Length == 0 &&
        SecondField.Text.Trim().Length == 0 &&
        BatteryField.Text.Trim().Length == 0 &&
        CyclesField.Text.Trim().Length == 0 &&
        PriceField.Text.Trim().Length == 0 &&
        NoteField.Text.Trim().Length == 0 &&
        MinPriceField.Text.Trim().Length == 0 &&
        CostField.Text.Trim().Length == 0 &&
        !carrier &&
        !HasEnds &&
        !HasStarts;

    /// <summary>The row's own alterations for the summary line; a price that follows the group
    /// counts nowhere.</summary>
    public int ChangedCount => PriceInherited ? 0 : 1;

    public IReadOnlyList<DeviceCode> Codes()
    {
        var codes = new List<DeviceCode>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Duplicates are dropped by text alone, keeping the first kind met; the same text read as
        // two kinds yields one code here.
        foreach (var code in CodesTyped())
            if (seen.Add(code.Code))
                codes.Add(code);

        return codes;
    }

    /// <summary>Every code read off the row, in the order it was typed.</summary>
    public IReadOnlyList<DeviceCode> CodesTyped()
    {
        var codes = new List<DeviceCode>();
        // A device bought from a customer is read by its serial alone; otherwise the serial
        // field may hold serials and IMEIs mixed.
        var serialCodes = Group.FromCustomer
            ? DeviceCodes.Parse(DeviceCodeKind.SerialNumber, SerialField.Text).Codes
            : DeviceCodes.ParseMixed(SerialField.Text, false).Codes;
        codes.AddRange(serialCodes);

        // Only when the format wants a second read as its own kind.
        if (ShowsSecond)
            codes.AddRange(DeviceCodes.Parse(Group.SecondKind, SecondField.Text).Codes);
        return codes;
    }

    /// <summary>The codes a fact is committed with, against each one's judged kind.</summary>
    public IReadOnlyList<DeviceCode> CodesToSend()
    {
        var codes = new List<DeviceCode>();
        // Unlike Codes, a text repeated under two kinds is kept once per kind, so each kind is
        // sent.
        var seen = new HashSet<(string Code, DeviceCodeKind Kind)>();
        foreach (var code in CodesTyped())
            if (seen.Add((code.Code, code.Kind)))
                codes.Add(code);

        return codes;
    }

    internal void SetState(DeviceRowState next, string text, StatusTone tone, DeviceCodeVerdict? judged = null)
    {
        // The verdict is replaced on every call, so a state set without one clears the previous
        // decode.
        state = next;
        statusText = text;
        statusTone = tone;
        verdict = judged;
        Notify(nameof(State));
        Notify(nameof(StatusText));
        Notify(nameof(StatusTone));
        Notify(nameof(HasStatus));
        Notify(nameof(NeedsDecision));
        Notify(nameof(ChangedCount));
    }

    internal void SetReadmit(Guid serialUid, Guid productUid)
    {
        // Both ids are set and cleared together, so a product override never outlives its cleared
        // serial.
        readmitUid = serialUid;
        productOverride = productUid;
    }

    internal void ClearReadmit()
    {
        readmitUid = null;
        productOverride = null;
    }

    internal void SetResult(string text)
    {
        result = text;
        Notify(nameof(Result));
        Notify(nameof(HasResult));
    }

    /// <summary>Redraws the accessibility labels once the screen's own vocabulary arrives.</summary>
    internal void NotifyWords()
    {
        Notify(nameof(RemoveName));
        Notify(nameof(SerialName));
        Notify(nameof(SecondName));
        Notify(nameof(BatteryName));
        Notify(nameof(CyclesName));
        Notify(nameof(PtaName));
        Notify(nameof(CarrierName));
        Notify(nameof(LocksNameFor));
        Notify(nameof(PriceName));
        Notify(nameof(MinPriceName));
        Notify(nameof(CostName));
        Notify(nameof(NoteName));
    }

    /// <summary>Recolours the cell state when only the columns of the whole batch change.</summary>
    internal void NotifyColumns()
    {
        // The price field may be unchanged while the group's columns change, so these are raised
        // without an edit.
        Notify(nameof(PriceInherited));
        Notify(nameof(ChangedCount));
    }

    void OnFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other field properties are ignored, so only text edits count as changes.
        if (e.PropertyName != nameof(InputField.Text))
            return;

        Notify(nameof(PriceInherited));
        Notify(nameof(IsEmpty));
        // The minimum price is judged against the price, so a new price has it checked again.
        if (sender == PriceField) MinPriceField.Reassess();

        var judged = sender == SerialField || sender == SecondField;
        if (judged)
        {
            // Only the serial and second fields move the version, because only their text is
            // decoded into codes.
            codeVersion++;
        }
        // Anything that is not a code still changes which facts the row reports.
        Changed?.Invoke(this, judged ? DeviceRowChange.Code : DeviceRowChange.Fact);
    }

    void Set<T>(ref T field, T value, string name)
    {
        // An equal value raises nothing, so setters used on every layout pass cause no redraw.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        Notify(name);
    }

    void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
