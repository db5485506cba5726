using System;
using TalroVia.Core.Devices;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The catalogue keys of the device identifiers screen, written here rather than at the
/// point of use and gathered in one place so the <c>IntegrityTests</c> catalogue
/// check names every one of them.
/// </summary>
/// <remarks>
/// The device detail is the first thing the receipt in a phone shop prints: the SKU is
/// the shop's own identifier, and a buyer's resale depends on the detail being legible.
/// The labels are therefore scripted, with the Urdu counterpart prepared before
/// any copy ships.
/// </remarks>
public static class DeviceStringKeys
{
    /// <summary>
    /// Maps each device type to its name key; there is no fallback case.
    /// </summary>
    public static ResourceKey OfType(DeviceType type)
    {
        switch (type)
        {
            case DeviceType.Phone: return TypePhone;
            case DeviceType.Tablet: return TypeTablet;
            case DeviceType.Laptop: return TypeLaptop;
            case DeviceType.Earbuds: return TypeEarbuds;
            case DeviceType.Headphones: return TypeHeadphones;
            case DeviceType.Appliance: return TypeAppliance;
            case DeviceType.Networking: return TypeNetworking;
            case DeviceType.OtherElectronics: return TypeOtherElectronics;
            default:
                // The kind names a certificate cover statement, so an answer the switch cannot
                // answer is a bug in the catalogue or a record kind this edition does not yet name,
                // and either way it must not be papered over as a phone.
                throw new ArgumentOutOfRangeException(nameof(type), type, "Only a chosen device type has a name.");
        }
    }

    public static readonly ResourceKey TypePhone = ResourceKey.For("device.type.phone");
    public static readonly ResourceKey TypeTablet = ResourceKey.For("device.type.tablet");
    public static readonly ResourceKey TypeLaptop = ResourceKey.For("device.type.laptop");
    public static readonly ResourceKey TypeEarbuds = ResourceKey.For("device.type.earbuds");
    public static readonly ResourceKey TypeHeadphones = ResourceKey.For("device.type.headphones");
    public static readonly ResourceKey TypeAppliance = ResourceKey.For("device.type.appliance");
    public static readonly ResourceKey TypeNetworking = ResourceKey.For("device.type.networking");
    public static readonly ResourceKey TypeOtherElectronics = ResourceKey.For("device.type.other");

    /// <summary>
    /// The four conditions a device can be sold in, printed on the receipt's condition line.
    /// </summary>
    public static readonly ResourceKey ConditionNewSealed = ResourceKey.For("device.condition.new_sealed");
    public static readonly ResourceKey ConditionNewOpenBox = ResourceKey.For("device.condition.new_open_box");
    public static readonly ResourceKey ConditionUsed = ResourceKey.For("device.condition.used");
    public static readonly ResourceKey ConditionRefurbished = ResourceKey.For("device.condition.refurbished");

    /// <summary>
    /// Yes and no are recorded answers; not recorded is the third state below.
    /// </summary>
    public static readonly ResourceKey AnswerYes = ResourceKey.For("device.answer.yes");
    public static readonly ResourceKey AnswerNo = ResourceKey.For("device.answer.no");

    /// <summary>A third state for the two locked questions and the "imei checked" answer — silence is not a <see langword="false"/>.</summary>
    public static readonly ResourceKey AnswerNotRecorded = ResourceKey.For("device.answer.not_recorded");

    /// <summary>
    /// The label keys are for the form's fields; the line keys below are for the printed detail
    /// lines.
    /// </summary>
    public static readonly ResourceKey LabelCondition = ResourceKey.For("device.label.condition");
    public static readonly ResourceKey LabelBatteryHealth = ResourceKey.For("device.label.battery_health");
    public static readonly ResourceKey LabelBatteryCycles = ResourceKey.For("device.label.battery_cycles");
    public static readonly ResourceKey LabelCarrierLocked = ResourceKey.For("device.label.carrier_locked");
    public static readonly ResourceKey LabelPtaApproved = ResourceKey.For("device.label.pta_approved");
    public static readonly ResourceKey LabelLocksCleared = ResourceKey.For("device.label.locks_cleared");
    public static readonly ResourceKey LabelImeiChecked = ResourceKey.For("device.label.imei_checked");
    public static readonly ResourceKey LabelCoverStarts = ResourceKey.For("device.label.cover_starts");
    public static readonly ResourceKey LabelCoverEnds = ResourceKey.For("device.label.cover_ends");
    public static readonly ResourceKey LabelFaults = ResourceKey.For("device.label.faults");

    public static readonly ResourceKey LineCondition = ResourceKey.For("device.line.condition");
    public static readonly ResourceKey LineBatteryHealth = ResourceKey.For("device.line.battery_health");
    public static readonly ResourceKey LineBatteryCycles = ResourceKey.For("device.line.battery_cycles");
    public static readonly ResourceKey LineFaults = ResourceKey.For("device.line.faults");
    public static readonly ResourceKey LineCarrierLocked = ResourceKey.For("device.line.carrier_locked");
    public static readonly ResourceKey LinePtaApproved = ResourceKey.For("device.line.pta_approved");
    public static readonly ResourceKey LineLocksCleared = ResourceKey.For("device.line.locks_cleared");
    public static readonly ResourceKey LineImeiChecked = ResourceKey.For("device.line.imei_checked");

    /// <summary>The serial number line on a receipt; {number} is the unit's serial.</summary>
    public static readonly ResourceKey PaperSerialNumber = ResourceKey.For("device.paper.serial_number");

    public static readonly ResourceKey PaperMacAddress = ResourceKey.For("device.paper.mac_address");
    /// <summary>
    /// PTA approval is printed as one of two explicit lines, so a missing approval is never shown
    /// as blank paper.
    /// </summary>
    public static readonly ResourceKey PaperPtaApproved = ResourceKey.For("device.paper.pta_approved");
    public static readonly ResourceKey PaperPtaNotApproved = ResourceKey.For("device.paper.pta_not_approved");
    public static readonly ResourceKey PaperCarrierLocked = ResourceKey.For("device.paper.carrier_locked");

    /// <summary>Between two detail lines on the paper: a dot is an ASCII rule, where an
    /// en-dash (<c>--</c>) begins a <c>device.line.*</c> line and reads bare to the scan.</summary>
    public static readonly ResourceKey PaperJoin = ResourceKey.For("device.paper.join");

    public static readonly ResourceKey TypeLabel = ResourceKey.For("device.type.label");
    public static readonly ResourceKey TypePlaceholder = ResourceKey.For("device.type.placeholder");
    /// <summary>
    /// Locked and meaning describe the type once chosen: what it means for the record, and with the
    /// PTA wording where approval applies.
    /// </summary>
    public static readonly ResourceKey TypeLocked = ResourceKey.For("device.type.locked");
    public static readonly ResourceKey TypeMeaning = ResourceKey.For("device.type.meaning");
    public static readonly ResourceKey TypeMeaningPta = ResourceKey.For("device.type.meaning_pta");
}
