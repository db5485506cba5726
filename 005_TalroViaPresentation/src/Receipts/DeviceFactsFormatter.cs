using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Receipts;

/// <summary>Words for the inspection recorded at intake, for a record and for paper.</summary>
[EditionFeature(Feature.SubledgerBasic)]
public sealed class DeviceFactsFormatter
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;

    public DeviceFactsFormatter(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.localiser = localiser;
        this.formatter = formatter;
    }

    /// <summary>The name of a condition.</summary>
    public string ConditionName(DeviceCondition condition) => condition switch
    {
        DeviceCondition.NewSealed => localiser.Text(DeviceStringKeys.ConditionNewSealed),
        DeviceCondition.NewOpenBox => localiser.Text(DeviceStringKeys.ConditionNewOpenBox),
        DeviceCondition.Used => localiser.Text(DeviceStringKeys.ConditionUsed),
        DeviceCondition.Refurbished => localiser.Text(DeviceStringKeys.ConditionRefurbished),
        _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, "A condition must be one of the four (INV-SER-012)."),
    };

    /// <summary>What the unit is; empty when the type is unspecified.</summary>
    public string TypeName(DeviceType type)
        => type == DeviceType.None ? string.Empty : localiser.Text(DeviceStringKeys.OfType(type));

    /// <summary>One answer, with its own text when not recorded.</summary>
    public string Answer(bool? answer)
        => answer is null ? localiser.Text(DeviceStringKeys.AnswerNotRecorded)
            : localiser.Text(answer.Value ? DeviceStringKeys.AnswerYes : DeviceStringKeys.AnswerNo);

    public string Label(DeviceFactKey fact) => localiser.Text(fact switch
    {
        DeviceFactKey.BatteryHealth => DeviceStringKeys.LabelBatteryHealth,
        DeviceFactKey.BatteryCycles => DeviceStringKeys.LabelBatteryCycles,
        DeviceFactKey.CarrierLocked => DeviceStringKeys.LabelCarrierLocked,
        DeviceFactKey.PtaApproved => DeviceStringKeys.LabelPtaApproved,
        DeviceFactKey.LocksCleared => DeviceStringKeys.LabelLocksCleared,
        DeviceFactKey.ImeiCheckedOn => DeviceStringKeys.LabelImeiChecked,
        DeviceFactKey.CoverStarts => DeviceStringKeys.LabelCoverStarts,
        DeviceFactKey.CoverEnds => DeviceStringKeys.LabelCoverEnds,
        _ => throw new ArgumentOutOfRangeException(nameof(fact), fact, "A fact must be one of the declared members."),
    });

    /// <summary>The heading a condition chooser gives its list.</summary>
    public string ConditionLabel => localiser.Text(DeviceStringKeys.LabelCondition);

    /// <summary>The heading a faults box gives itself.</summary>
    public string FaultsLabel => localiser.Text(DeviceStringKeys.LabelFaults);

    /// <summary>
    /// Builds the detail block from a stored copy; locks cleared and the IMEI check are not held
    /// here, so they are always left out.
    /// </summary>
    public IReadOnlyList<string> Lines(UnitFactsCopy copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        return Compose(copy.Condition, copy.BatteryHealthPercent, copy.BatteryCycleCount, copy.Note,
            copy.CarrierLocked, copy.PtaApproved, null, null);
    }

    /// <summary>Every paper fact of the unit on one line: condition, battery health, carrier lock and PTA approval.</summary>
    public string PaperFacts(UnitFactsCopy copy) => PaperFacts(copy, condition: true, pta: true, carrier: true);

    /// <summary>The paper facts the switches let through, joined on one line; the condition switch covers
    /// both the condition and the battery health.</summary>
    public string PaperFacts(UnitFactsCopy copy, bool condition, bool pta, bool carrier)
    {
        ArgumentNullException.ThrowIfNull(copy);
        var line = string.Empty;
        // Joins through a localised pattern rather than a fixed separator, so each language
        // chooses its own joining text and order.
        void Add(string fact) => line = line.Length == 0 ? fact
            : localiser.Text(DeviceStringKeys.PaperJoin, Arguments(("first", line), ("next", fact)));
        if (condition && copy.Condition is { } name)
        {
            Add(ConditionName(name));
        }
        if (condition && copy.BatteryHealthPercent is { } percent)
        {
            Add(localiser.Text(DeviceStringKeys.LineBatteryHealth, Arguments(("percent", formatter.Number(percent, 0)))));
        }
        // Only a locked carrier is printed; an unlocked or unrecorded answer adds nothing to
        // paper.
        if (carrier && copy.CarrierLocked == true)
        {
            Add(localiser.Text(DeviceStringKeys.PaperCarrierLocked));
        }
        // PTA approval prints both yes and no, but nothing when unrecorded.
        if (pta && copy.PtaApproved is { } approved)
        {
            Add(localiser.Text(approved ? DeviceStringKeys.PaperPtaApproved : DeviceStringKeys.PaperPtaNotApproved));
        }
        return line;
    }

    /// <summary>The fault as one printed line, or an empty line when the unit carried no note.
    /// The caller omits an empty line.</summary>
    public string PaperFaults(UnitFactsCopy copy)
    {
        ArgumentNullException.ThrowIfNull(copy);
        // A note made only of whitespace counts as no note.
        var note = (copy.Note ?? string.Empty).Trim();
        return note.Length == 0 ? string.Empty
            : localiser.Text(DeviceStringKeys.LineFaults, Arguments(("note", note)));
    }

    /// <summary>The codes a paper names, one line each: the IMEI, then the serial number, then the hardware address.</summary>
    public IReadOnlyList<string> PaperCodes(UnitFactsCopy copy) => PaperCodes(copy, imei: true, serial: true);

    /// <summary>The codes whose printing is switched on; the hardware address follows the serial switch.</summary>
    public IReadOnlyList<string> PaperCodes(UnitFactsCopy copy, bool imei, bool serial)
    {
        ArgumentNullException.ThrowIfNull(copy);
        var lines = new List<string>();
        foreach (var (kind, key) in new (DeviceCodeKind Kind, ResourceKey Key)[]
                 { (DeviceCodeKind.Imei, ReceiptDesignPrintingKeys.Imei), (DeviceCodeKind.SerialNumber, DeviceStringKeys.PaperSerialNumber), (DeviceCodeKind.MacAddress, DeviceStringKeys.PaperMacAddress) })
        {
            // The serial switch controls both the serial number and the hardware address.
            if (kind == DeviceCodeKind.Imei ? !imei : !serial) continue;
            // Several codes of the same kind are joined into one line rather than one line each.
            var value = DeviceCodes.Join(copy.Codes.Where(code => code.Kind == kind));
            if (value.Length > 0) lines.Add(localiser.Text(key, Arguments(("number", value))));
        }
        return lines;
    }

    /// <summary>The intake answers as the detail block a repair ticket and its receipts carry; an unanswered
    /// question is left out, and the PTA answer only shows where the country asks for it.</summary>
    public IReadOnlyList<string> Lines(DeviceCondition? condition, int? batteryHealthPercent, int? batteryCycleCount, string? note, DeviceFacts facts, string? country)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Outside countries that ask for PTA, the PTA answer is dropped even when recorded.
        return Compose(condition, batteryHealthPercent, batteryCycleCount, note, facts.CarrierLocked,
            DeviceFactsPolicy.AsksForPta(country) ? facts.PtaApproved : null, facts.LocksCleared, facts.ImeiChecked);
    }

    /// <summary>
    /// Line order is fixed: condition, battery health, cycles, faults, then the yes/no answers and
    /// the IMEI check date; each unset value is left out.
    /// </summary>
    private List<string> Compose(DeviceCondition? condition, int? battery, int? cycles, string? note,
        bool? carrierLocked, bool? ptaApproved, bool? locksCleared, ImeiCheck? imeiChecked)
    {
        var lines = new List<string>();
        if (condition is { } name)
        {
            lines.Add(localiser.Text(DeviceStringKeys.LineCondition, Arguments(("condition", ConditionName(name)))));
        }
        if (battery is { } percent)
        {
            lines.Add(localiser.Text(DeviceStringKeys.LineBatteryHealth, Arguments(("percent", formatter.Number(percent, 0)))));
        }
        if (cycles is { } cycleCount)
        {
            // Cycle counts go through plural selection so the unit word agrees with the number.
            lines.Add(localiser.Plural(DeviceStringKeys.LineBatteryCycles, cycleCount));
        }
        var fault = (note ?? string.Empty).Trim();
        if (fault.Length > 0)
        {
            lines.Add(localiser.Text(DeviceStringKeys.LineFaults, Arguments(("note", fault))));
        }
        AddAnswer(lines, DeviceStringKeys.LineCarrierLocked, carrierLocked);
        AddAnswer(lines, DeviceStringKeys.LinePtaApproved, ptaApproved);
        AddAnswer(lines, DeviceStringKeys.LineLocksCleared, locksCleared);
        if (imeiChecked is { } check)
        {
            lines.Add(localiser.Text(DeviceStringKeys.LineImeiChecked, Arguments(("date", formatter.BusinessDate(check.On)))));
        }
        return lines;
    }

    private void AddAnswer(List<string> lines, ResourceKey key, bool? answer)
    {
        if (answer is not null)
        {
            lines.Add(localiser.Text(key, Arguments(("answer", Answer(answer)))));
        }
    }

    /// <summary>
    /// Ordinal keys match placeholder names exactly; a repeated name keeps the last value.
    /// </summary>
    private static Dictionary<string, string> Arguments(params (string Name, string Value)[] pairs)
    {
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in pairs)
        {
            arguments[name] = value;
        }
        return arguments;
    }
}
