using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using TalroVia.Application.Inventory;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The contact details of the customer a device is served for.</summary>
[EditionFeature(Feature.DevicesAndServices)]
public sealed record DevicePartyContact(
    Guid CustomerUid,
    string Name,
    string Phone,
    string Cnic,
    string Address);

/// <summary>One fact on the passport — a label beside what was written down about the unit.</summary>
[EditionFeature(Feature.DevicesAndServices)]
public sealed record PassportLine(
    string Label,
    string Value,
    bool IsCode = false,
    bool IsMuted = false,
    IReadOnlyList<EmphasisPart>? Parts = null)
{
    /// <summary>Whether the value reads as plain text rather than inline runs.</summary>
    public bool IsPlain => Parts is null;

    /// <summary>Whether the value reads as inline runs rather than plain text.</summary>
    public bool HasParts => Parts is not null;

    /// <summary>Whether the value is ordinary plain text — neither runs, a code nor a recorded absence.</summary>
    public bool IsText => Parts is null && !IsCode && !IsMuted;
}

/// <summary>
/// One label/value pair in a <see cref="DevicePassportViewModel.Slots"/> entry.
/// Reused across renders — properties raise their own change notifications so the
/// Devices row template's bindings stay valid as the row flips between an active
/// passport fact and a <see cref="DevicePassportRow.Hide"/>n placeholder slot.
/// </summary>
[EditionFeature(Feature.DevicesAndServices)]
public sealed class DevicePassportRow : INotifyPropertyChanged
{
    private PassportLine line = new(string.Empty, string.Empty);
    private string copyName = string.Empty;
    /// <summary>
    /// A new row starts hidden, so a slot added for the compact card shows nothing until Assign
    /// fills it.
    /// </summary>
    private bool isShown;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Whether the row is part of the current passport refresh. A hidden row keeps its visible-tree slot and only renders the compact contract's blank placeholder.</summary>
    public bool IsShown => isShown;

    /// <summary>The fact's own label ("Colour"), so a copied line names what it belongs to without re-deriving it.</summary>
    public string Label => line.Label;

    /// <summary>The value as displayed — may carry a soft line break for a long list of codes.</summary>
    public string Value => line.Value;

    /// <summary>Whether to set the value in a monospace face.</summary>
    public bool IsCode => line.IsCode;

    /// <summary>Whether the value reads as a recorded absence rather than a fact.</summary>
    public bool IsMuted => line.IsMuted;

    /// <summary>The value as inline runs, or null when it reads as plain text — the renderer binds a single run instead.</summary>
    public IReadOnlyList<EmphasisPart>? Parts => line.Parts;

    /// <summary>Whether the value reads as plain text rather than inline runs — the renderer binds <see cref="Value"/> instead.</summary>
    public bool IsPlain => line.IsPlain;

    /// <summary>Whether the value reads as inline runs rather than plain text.</summary>
    public bool HasParts => line.HasParts;

    /// <summary>What a copy of this row is called in the clipboard — speaks for the whole row (its code / streak / number), which a terse per-bit caption would not. Lets a selection's copy menu read as this exact label rather than the generic one.</summary>
    public string CopyName => copyName;

    /// <summary>The value alone, every run of emphasis joined back together — what a plain "Copy value" puts on the clipboard without actually emphasising anything.</summary>
    public string PlainValue => line.Parts is { } parts ? string.Concat(parts.Select(part => part.Text)) : line.Value;

    /// <summary>Points the row at its next fact, replacing whatever it held before. <paramref name="name"/> is what its copy context menu calls both items — speaks for the whole row (its code / streak / number), so a copied selection can read as exactly this label.</summary>
    internal void Assign(PassportLine next, string name)
    {
        line = next;
        copyName = name;
        isShown = true;
        // An empty property name tells bindings that every property may have changed, since the
        // label, value, parts and copy name all change with the line.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    /// <summary>Frees the row's strings while preserving the Devices screen's visible-tree slot when its retained rows exceed the current render.</summary>
    internal void Hide()
    {
        // An already hidden row raises nothing. Hiding many unused slots on each render then costs
        // no binding churn.
        if (!isShown) return;
        isShown = false;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
}

/// <summary>
/// Holds the data the passport card shows — a device's codes, its condition and answers, and the
/// warranty lines that cover it — and the sentences that read that data back.
/// Transient UI state only. Cost is withheld until the screen has been allowed to see it.
/// </summary>
[EditionFeature(Feature.DevicesAndServices)]
public sealed class DevicePassportViewModel : LocalisedViewModel
{
    private readonly DeviceFactsFormatter facts;
    private readonly Func<DateOnly> today;
    private DevicePassport? passport;
    private bool showsPta;
    private bool showsCost;
    // Codes make the page grow downward; the install screen's centered stack uses the fixed compact contract instead of changing height while an operator reviews a just-recorded device.
    private const int CompactSlots = 9;
    private bool compact;
    private readonly List<PassportLine> lines = [];
    private readonly ObservableCollection<DevicePassportRow> slots = [];

    /// <summary>Builds a passport that reads every sentence in the service's own manner. <paramref name="today"/> is injectable so a test can pin the date that warranty rows measure against — production reads it off the clock.</summary>
    public DevicePassportViewModel(ILocaliser localiser, IValueFormatter formatter, Func<DateOnly>? today = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        Localiser = localiser;
        Formatter = formatter;
        facts = new DeviceFactsFormatter(localiser, formatter);
        // This is the local date, so the warranty day follows the local business day.
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        // Resolve runs from the constructor so that captions, TypeText and slots exist before
        // anything binds. With no passport yet this yields no lines and hides nothing.
        Resolve();
    }

    /// <summary>The service this page's labels and sentences are read through.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The service this page's value sentences — the battery reading, the cost — are formatted through.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The copy menu's two captions ("Copy" on the menu button, "Copy value" on its one item), rebuilt only when the culture changes — never per render.</summary>
    public CopyCaptions CopyCaptions { get; private set; } = new(Copy: string.Empty, CopyValue: string.Empty);

    /// <summary>What the device's type is called on the screen.</summary>
    public string TypeText { get; private set; } = string.Empty;

    /// <summary>Whether <see cref="TypeText"/> has anything to show — the pill it feeds must be able to collapse rather than float an empty chip.</summary>
    public bool HasType => TypeText.Length > 0;

    /// <summary>Whether the screen is a receipt-size strip instead of the detailed inventory passport (device setup's inline mode).</summary>
    public bool Compact
    {
        get => compact;
        set
        {
            compact = value;
            // The compact card keeps a fixed number of slots so its height does not change between passports.
            while (compact && slots.Count < CompactSlots) slots.Add(new DevicePassportRow());
        }
    }

    /// <summary>The passport's rows in display order, <see cref="DevicePassportRow.Label"/> riding only on a row's first value.</summary>
    /// <remarks>The latest reusable render only: an explicitly cleared passport, and opening another inventory record, render no visible rows rather than leaking a deleted history row from a retained render slot.</remarks>
    public IReadOnlyList<DevicePassportRow> Rows
    {
        get
        {
            // This copies the shown slots into a fresh list on every read. The caller gets a
            // snapshot that later renders do not change.
            List<DevicePassportRow> shown = [];
            shown.AddRange(slots.Where(slot => slot.IsShown));
            return new ReadOnlyCollection<DevicePassportRow>(shown);
        }
    }

    /// <summary>The reusable row materialization the Devices page retains until a later render actually needs fewer slots.</summary>
    public System.Collections.ObjectModel.ObservableCollection<DevicePassportRow> Slots => slots;

    /// <summary>Loads what the screen may show of a served device — cost included when allowed. One place composes the view of a served <see cref="DevicePassport"/>, so every page that shows devices builds it the same way, driven by the <see cref="DeviceType"/> and every fact the product asks.</summary>
    public void Show(DevicePassport device, bool showsPta, bool mayShowCost = false)
    {
        ArgumentNullException.ThrowIfNull(device);
        passport = device;
        this.showsPta = showsPta;
        showsCost = mayShowCost;
        Refresh();
    }

    /// <summary>Loads the passport of a retail-inventory serial through the same composition the on-hand screen uses.</summary>
    public void Show(Serial shown, DeviceType deviceType, string businessCountry, bool mayShowCost)
    {
        ArgumentNullException.ThrowIfNull(shown);
        Show(new DevicePassport
        {
            SerialUid = shown.Uid, Codes = shown.Codes, ProductUid = shown.ProductUid, DeviceType = deviceType,
            State = shown.State, Condition = shown.Condition, Battery = shown.BatteryHealthPercent,
            Cycles = shown.BatteryCycleCount, Facts = shown.Facts, Note = shown.ConditionNote,
            // The live record carries the same book cost its own page reads — withheld unless
            // the viewer may see it.
            Cost = shown.Cost,
        },
            DeviceFactsPolicy.Asks(
                deviceType,
                DeviceFactKey.PtaApproved,
                businessCountry ?? string.Empty), mayShowCost);
    }

    /// <summary>Takes the screen down to the empty state.</summary>
    public void Clear()
    {
        passport = null;
        Refresh();
    }

    /// <summary>Rebuilds every sentence in the selected language when the service's culture changes.</summary>
    protected override void Resolve()
    {
        CopyCaptions = new CopyCaptions(
            Copy: Localiser.Text(HelpStringKeys.Copy),
            CopyValue: Localiser.Text(CommonStringKeys.CopyValue));
        Build();
        Apply();
    }

    /// <summary>The same facts as the paired lines, as label/value pairs with the label carried to every wrapped line of the value — the shape a labelled row (a receipt's) reads and a copy puts on the clipboard.</summary>
    public IReadOnlyList<(string Label, string Value)> DetailLines()
    {
        List<(string Label, string Value)> result = [];
        var current = string.Empty;
        foreach (var row in Rows)
        {
            // The label carries forward across rows with an empty label, and every line of a
            // multi-line value gets the same label. For example, two IMEIs joined by a newline
            // give two pairs, both under the IMEI label.
            current = row.Label.Length > 0 ? row.Label : current;
            // TrimEntries with RemoveEmptyEntries drops blank lines, so a value made only of
            // whitespace adds no pair at all.
            foreach (var value in row.PlainValue.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                result.Add((current, value));
        }
        return result;
    }

    /// <summary>Fills the retained slots with the current lines; slots beyond them are hidden and copy nothing.</summary>
    private void Apply()
    {
        while (slots.Count < lines.Count) slots.Add(new DevicePassportRow());
        var label = string.Empty;
        // Slots past the current line count are hidden, not removed. The retained visual rows stay
        // in place, and a shorter passport never shows a stale fact from an earlier render.
        for (var index = 0; index < slots.Count; index++)
            if (index < lines.Count)
            {
                // A blank label inherits the last non-empty one, so the copy caption of a wrapped
                // or follow-on warranty line still names its group. For example, the second of two
                // cover lines copies under the warranty label.
                label = lines[index].Label.Length > 0 ? lines[index].Label : label;
                slots[index].Assign(lines[index], Localiser.Text(HelpStringKeys.CopyNamed, new Dictionary<string, string>(StringComparer.Ordinal) { ["what"] = label }));
            }
            else slots[index].Hide();
        // Rows is computed from the slots, so its notice must follow every assign and hide pass.
        // Otherwise the list would be read part-way through.
        Notify(nameof(Rows));
    }

    private void Build()
    {
        lines.Clear();
        // The field is copied into a local, so the rest of the build reads one passport even
        // though the null check comes first.
        var device = passport;
        if (device is null)
        {
            // With no passport, the type is cleared and no lines are added. Apply then hides every
            // slot, and HasType collapses the pill.
            TypeText = string.Empty;
            return;
        }
        TypeText = facts.TypeName(device.DeviceType);
        var spec = DeviceTypes.For(device.DeviceType);
        var codes = DeviceScreenWords.CodesOf(device.Codes, string.Empty);

        if (device.VariantLabel.Length > 0)
            lines.Add(new PassportLine(Localiser.Text(DeviceScreenStringKeys.PassportVariant), device.VariantLabel));

        // Each code family gets its own row. A family with no code is no row at all — a wristwatch carries no MAC, and blanking it would read as a recorded absence.
        AddCodes(codes, DeviceCodeKind.Imei, DeviceScreenStringKeys.PassportImei);
        AddCodes(codes, DeviceCodeKind.SerialNumber, DeviceScreenStringKeys.PassportSerialNumber);
        AddCodes(codes, DeviceCodeKind.MacAddress, DeviceScreenStringKeys.PassportMac);

        lines.Add(device.Condition is { } condition
            ? new PassportLine(facts.ConditionLabel, facts.ConditionName(condition))
            : new PassportLine(facts.ConditionLabel, Localiser.Text(DeviceStringKeys.AnswerNotRecorded), IsMuted: true));
        // The battery, Google lock and IMEI-check rows appear only on the detailed card.
        // Condition, PTA, carrier lock and faults appear in both modes.
        if (!Compact && spec.Asks(DeviceFactKey.BatteryHealth)) lines.Add(BatteryRow(device));
        // PTA needs both the type to ask it and the caller to allow it. The answer is muted when
        // it was not recorded.
        if (spec.Asks(DeviceFactKey.PtaApproved) && showsPta) lines.Add(AnswerRow(facts.Label(DeviceFactKey.PtaApproved), device.Facts.PtaApproved));
        if (spec.Asks(DeviceFactKey.CarrierLocked)) lines.Add(AnswerRow(facts.Label(DeviceFactKey.CarrierLocked), device.Facts.CarrierLocked));
        if (!Compact && spec.Asks(DeviceFactKey.LocksCleared)) lines.Add(AnswerRow(facts.Label(DeviceFactKey.LocksCleared), device.Facts.LocksCleared));
        if (!Compact && spec.Asks(DeviceFactKey.ImeiCheckedOn)) lines.Add(ImeiCheckedRow(device));

        var faults = facts.FaultsLabel;
        // The note is trimmed before the test, so a note of only whitespace reads as none written.
        lines.Add(device.Note.Trim().Length > 0
            ? new PassportLine(faults, device.Note.Trim())
            : new PassportLine(faults, Localiser.Text(DeviceScreenStringKeys.PassportNoneWritten), IsMuted: true));
        if (!Compact)
        {
            AddWarranty(device);
            // Only the detailed card lists warranty lines. The early return keeps cost off it, so
            // cost is added in compact mode only, and even then only when allowed and a cost is
            // recorded.
            return;
        }
        if (showsCost && device.Cost is { } cost)
            lines.Add(new PassportLine(Localiser.Text(SerialPageStringKeys.FactCost), Formatter.Amount(cost)));
    }

    /// <summary>One warranty line as inline emphasis runs, with the cover's name made strong. Exposed so a unit test can pin the sentence and its runs without rendering a pill.</summary>
    internal IReadOnlyList<EmphasisPart> LineParts(DeviceCoverLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // An empty cover name falls back to the legacy caption instead of looking up a name.
        var name = line.Name.Length == 0 ? Localiser.Text(DeviceScreenStringKeys.CoverLegacyName) : DeviceWarrantyWords.NameOf(Localiser, line.Name);
        var values = new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name, ["length"] = DeviceWarrantyWords.Length(Localiser, line.Length, line.Unit) };
        // A cover with no end date passes an empty "end". The sentence chosen for that state
        // decides whether the date appears at all.
        values["end"] = line.Date is { } through ? Formatter.BusinessDate(through) : string.Empty;
        var key = line.State switch
        {
            DeviceCoverState.StartsAtSale => DeviceScreenStringKeys.CoverNotStartedSale,
            DeviceCoverState.Pending => DeviceWarrantyStringKeys.LineStartsInstall,
            DeviceCoverState.Carried => DeviceWarrantyStringKeys.LineCarried,
            DeviceCoverState.Ended => DeviceWarrantyStringKeys.CoverLineEnded,
            _ => DeviceWarrantyStringKeys.LineUntil,
        };
        // The name is made strong inside the finished sentence, so the localised template is free
        // to place it anywhere.
        return EmphasisPart.Around(Localiser.Text(key, values), name, EmphasisKind.Strong);
    }

    /// <summary>One row holding every code of <paramref name="kind"/> that the unit carries, labelled with <paramref name="label"/>; no row when it carries none.</summary>
    private void AddCodes(IReadOnlyList<DeviceCode> codes, DeviceCodeKind kind, ResourceKey label)
    {
        // Codes keep the order they were read in. All codes of one kind are joined with newlines
        // into a single row.
        var values = codes.Where(code => DeviceScreenWords.KindOf(code) == kind).Select(code => code.Code).ToArray();
        if (values.Length > 0) lines.Add(new PassportLine(Localiser.Text(label), string.Join('\n', values), IsCode: true));
    }

    private PassportLine BatteryRow(DevicePassport device)
    {
        var label = Localiser.Text(DeviceScreenStringKeys.PassportBattery);
        if (device.Battery is not { } battery)
            return new PassportLine(label, Localiser.Text(DeviceScreenStringKeys.StripNotMeasured), IsMuted: true);
        // Health and cycle count are joined; the count is left out when it was not recorded.
        var health = Localiser.Text(DeviceScreenStringKeys.ShortBattery,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["percent"] = Formatter.Count(battery) });
        var value = device.Cycles is { } cycles
            ? string.Join(" · ", health, Localiser.Plural(DeviceScreenStringKeys.ShortCycles, cycles))
            : health;
        return new PassportLine(label, value);
    }

    private PassportLine AnswerRow(string label, bool? answer) =>
        new(label, facts.Answer(answer), IsMuted: answer is null);

    /// <summary>The passport's IMEI check line — the day it was checked, with the person behind it, or a plain statement that nobody ran the check.</summary>
    private PassportLine ImeiCheckedRow(DevicePassport device)
    {
        var label = Localiser.Text(DeviceScreenStringKeys.PassportImeiChecked);
        if (device.Facts.ImeiChecked is not { } check)
            return new PassportLine(label, Localiser.Text(DeviceScreenStringKeys.PassportNotYet), IsMuted: true);
        var date = Formatter.BusinessDate(check.On);
        // With no checker's name, the row shows the date alone rather than a sentence with an
        // empty name in it.
        return new PassportLine(label, device.ImeiCheckedByName.Length == 0
            ? date
            : Localiser.Text(DeviceScreenStringKeys.PassportImeiCheckedBy,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["date"] = date,
                    ["name"] = device.ImeiCheckedByName,
                }));
    }

    /// <summary>The unit's warranty coverage on today's date — one line per cover, or a muted line when there is none.</summary>
    private void AddWarranty(DevicePassport device)
    {
        var label = Localiser.Text(DeviceScreenStringKeys.PassportWarranty);
        // Cover is judged on the injected day, which lets a test fix which lines count as active.
        var active = device.CoverLinesOn(today());
        if (active.Count == 0)
        {
            lines.Add(new PassportLine(label, Localiser.Text(DeviceScreenStringKeys.StripNoCover), IsMuted: true));
            return;
        }
        // A column label rides only on the first line of its group — the same convention as a wrapped
        // value, so the label column reads once instead of repeating beside every line.
        for (var index = 0; index < active.Count; index++)
            lines.Add(new PassportLine(
                index == 0 ? label : string.Empty,
                string.Empty,
                Parts: LineParts(active[index])));
    }
}
