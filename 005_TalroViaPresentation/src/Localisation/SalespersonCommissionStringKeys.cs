using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The words of the two pages that handle the salesperson mark* and its rate — the general
/// settings line, the staff page's editable row, and
/// the name the keypad carries. One module's wording, in one place.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public static class SalespersonCommissionStringKeys
{
    /// <summary>The name of the setting on the general settings page.</summary>
    public static readonly ResourceKey SetupCard
        = ResourceKey.For("salesperson.setup.card");

    /// <summary>The switch's text — stated the way that is true whether it is on or off.</summary>
    public static readonly ResourceKey SetupSwitchLabel
        = ResourceKey.For("salesperson.setup.switch.label");

    /// <summary>The hint under the switch — what the feature puts on a sale, and who pays.</summary>
    public static readonly ResourceKey SetupSwitchHint
        = ResourceKey.For("salesperson.setup.switch.hint");

    /// <summary>The words the setting is also searched by.</summary>
    public static readonly ResourceKey SetupSwitchSynonyms
        = ResourceKey.For("salesperson.setup.switch.synonyms");

    /// <summary>The box for the shop's own rate.</summary>
    public static readonly ResourceKey SetupRateLabel = ResourceKey.For("salesperson.setup.rate.label");

    /// <summary>Said once, here, instead of beside every person it is taken by.</summary>
    public static readonly ResourceKey SetupRateHint = ResourceKey.For("salesperson.setup.rate.hint");

    /// <summary>The words the rate box is also searched by.</summary>
    public static readonly ResourceKey SetupRateSynonyms = ResourceKey.For("salesperson.setup.rate.synonyms");

    /// <summary>The percent sign at the right of the rate box.</summary>
    public static readonly ResourceKey SetupRateUnit = ResourceKey.For("salesperson.setup.rate.unit");

    /// <summary>The shop's hold period's box.</summary>
    public static readonly ResourceKey SetupHoldLabel = ResourceKey.For("salesperson.setup.hold.label");

    /// <summary>Said once, here — the period this setting is about None always is.</summary>
    public static readonly ResourceKey SetupHoldHint = ResourceKey.For("salesperson.setup.hold.hint");

    /// <summary>The words the hold period box is also searched by.</summary>
    public static readonly ResourceKey SetupHoldSynonyms = ResourceKey.For("salesperson.setup.hold.synonyms");

    /// <summary>The hold box's way of saying 'no hold' — always available.</summary>
    public static readonly ResourceKey SetupHoldNone = ResourceKey.For("salesperson.setup.hold.none");

    /// <summary>The hold box's '7 days' entry.</summary>
    public static readonly ResourceKey SetupHold7 = ResourceKey.For("salesperson.setup.hold.7");

    /// <summary>The hold box's '14 days' entry.</summary>
    public static readonly ResourceKey SetupHold14 = ResourceKey.For("salesperson.setup.hold.14");

    /// <summary>The hold box's '30 days' entry.</summary>
    public static readonly ResourceKey SetupHold30 = ResourceKey.For("salesperson.setup.hold.30");

    /// <summary>The shop's rate's failure — 'That rate isn't one we can use.'</summary>
    public static readonly ResourceKey RateInvalid = ResourceKey.For("salesperson.rate.invalid");

    /// <summary>The staff page's tab name — staff, or salespeople in the formidable client.</summary>
    public static readonly ResourceKey StaffTab = ResourceKey.For("salesperson.staff.tab");

    /// <summary>The card's small heading above the two controls.</summary>
    public static readonly ResourceKey StaffCardMark = ResourceKey.For("salesperson.staff.card.mark");

    /// <summary>The switch's label — again the client's phrasing.</summary>
    public static readonly ResourceKey StaffMarkLabel = ResourceKey.For("salesperson.staff.mark.label");

    /// <summary>The helper under the switch — reports say 'by salesperson' and mean it.</summary>
    public static readonly ResourceKey StaffMarkHint = ResourceKey.For("salesperson.staff.mark.hint");

    /// <summary>The switch's text while the feature is switched off.</summary>
    public static readonly ResourceKey StaffMarkLocked = ResourceKey.For("salesperson.staff.mark.locked");

    /// <summary>The rate box's own label.</summary>
    public static readonly ResourceKey StaffRateLabel = ResourceKey.For("salesperson.staff.rate.label");

    /// <summary>The rate box's helper; it speaks of the shop's rate when the person has none.</summary>
    public static readonly ResourceKey StaffRateHint = ResourceKey.For("salesperson.staff.rate.hint");

    /// <summary>The rate box's text while the feature is switched off.</summary>
    public static readonly ResourceKey StaffRateLocked = ResourceKey.For("salesperson.staff.rate.locked");

    /// <summary>The switch's text when the person is off.</summary>
    public static readonly ResourceKey StaffSwitchOff = ResourceKey.For("salesperson.staff.switch_off");

    /// <summary>The aside line's name when an aside is in the till — highlighted, as the standard is.</summary>
    public static readonly ResourceKey StaffAsideOn = ResourceKey.For("salesperson.staff.aside.on");

    /// <summary>The aside line's name when there is none.</summary>
    public static readonly ResourceKey StaffAsideOff = ResourceKey.For("salesperson.staff.aside.off");

    /// <summary>The row above the fields — said once, here, the way the till's screen says it.</summary>
    public static readonly ResourceKey StaffSaved = ResourceKey.For("salesperson.staff.saved");

    /// <summary>Nothing to write — blank boxes afterwards.</summary>
    public static readonly ResourceKey StaffNothing = ResourceKey.For("salesperson.staff.nothing");

    /// <summary>The generic line for a save that did not go through.</summary>
    public static readonly ResourceKey StaffFailed = ResourceKey.For("salesperson.staff.failed");

    /// <summary>Refused — the switch belongs to the roles that own the people's records.</summary>
    public static readonly ResourceKey StaffRefusedPermission = ResourceKey.For("salesperson.staff.refused.permission");

    /// <summary>Refused — the rate belongs to the office.</summary>
    public static readonly ResourceKey StaffRefusedCoordinator = ResourceKey.For("salesperson.staff.refused.coordinator");

    /// <summary>Refused — the report is closed, and saying so.</summary>
    public static readonly ResourceKey StaffRefusedLocked = ResourceKey.For("salesperson.staff.refused.locked");

    /// <summary>Refused — the report day is not open, and saying so.</summary>
    public static readonly ResourceKey StaffRefusedArchived = ResourceKey.For("salesperson.staff.refused.archived");

    /// <summary>Refused for some other reason — the kind of line that refuses by its own words or not at all.</summary>
    public static readonly ResourceKey StaffRefusedUnknown = ResourceKey.For("salesperson.staff.refused.unknown");

    /// <summary>The keypad's chip text with nobody chosen.</summary>
    public static readonly ResourceKey ChipLabel = ResourceKey.For("salesperson.chip.label");

    /// <summary>The keypad's chip text when the person has no rate of their own.</summary>
    public static readonly ResourceKey ChipNone = ResourceKey.For("salesperson.chip.none");

    /// <summary>The chip's name when the feature is applying — naming the same person the text says.</summary>
    public static readonly ResourceKey ChipAccessible = ResourceKey.For("salesperson.chip.accessible");

    /// <summary>The screen title, and the words the chooser's box is also searched by.</summary>
    public static readonly ResourceKey ChooserTitle = ResourceKey.For("salesperson.chooser.title");

    /// <summary>The box's own name — what its watermark says.</summary>
    public static readonly ResourceKey ChooserFilter = ResourceKey.For("salesperson.chooser.filter");

    /// <summary>The list when no one on the roster is marked.</summary>
    public static readonly ResourceKey ChooserEmpty = ResourceKey.For("salesperson.chooser.empty");

    /// <summary>The list when nothing matches the filter.</summary>
    public static readonly ResourceKey ChooserNoMatch = ResourceKey.For("salesperson.chooser.no_match");

    /// <summary>The helper above the buttons — nobody's place is to be left to guess.</summary>
    public static readonly ResourceKey ChooserSelectHint = ResourceKey.For("salesperson.chooser.select_hint");

    /// <summary>The button that asks for nobody — always available.</summary>
    public static readonly ResourceKey ChooserCancel = ResourceKey.For("salesperson.chooser.cancel");

    /// <summary>The button that takes the chosen person, beside their name.</summary>
    public static readonly ResourceKey ChooserSelect = ResourceKey.For("salesperson.chooser.select");

    /// <summary>The button that takes nobody — beside the chip's chosen person.</summary>
    public static readonly ResourceKey ChooserRemove = ResourceKey.For("salesperson.chooser.remove");

    /// <summary>The Automation name of a row in the chooser's list.</summary>
    public static readonly ResourceKey ChooserRowName = ResourceKey.For("salesperson.chooser.row_name");

    /// <summary>Back to the screen the boss came from — no pass, nobody changed.</summary>
    public static readonly ResourceKey Dropped = ResourceKey.For("salesperson.dropped");

    /// <summary>The general settings row's name for the unit blended commission runs at.</summary>
    public static readonly ResourceKey SetupBasisLabel = ResourceKey.For("salesperson.setup.basis.label");

    /// <summary>The row's helper — one base for the shop, as every default is.</summary>
    public static readonly ResourceKey SetupBasisHint = ResourceKey.For("salesperson.setup.basis.hint");

    /// <summary>The words the unit box is also searched by.</summary>
    public static readonly ResourceKey SetupBasisSynonyms = ResourceKey.For("salesperson.setup.basis.synonyms");

    /// <summary>The unit's word for a rate's unit — percent.</summary>
    public static readonly ResourceKey SetupBasisPercent = ResourceKey.For("salesperson.setup.basis.percent");

    /// <summary>The unit's word for a rate's unit — an amount per sale.</summary>
    public static readonly ResourceKey SetupBasisAmount = ResourceKey.For("salesperson.setup.basis.amount");

    /// <summary>The shop's flat line's name on the general settings page.</summary>
    public static readonly ResourceKey SetupFlatLabel = ResourceKey.For("salesperson.setup.flat.label");

    /// <summary>The flat line's helper — paid on what the blend is not.</summary>
    public static readonly ResourceKey SetupFlatHint = ResourceKey.For("salesperson.setup.flat.hint");

    /// <summary>The words the flat box is also searched by.</summary>
    public static readonly ResourceKey SetupFlatSynonyms = ResourceKey.For("salesperson.setup.flat.synonyms");

    /// <summary>The shop's deduction rate's name on the general settings page.</summary>
    public static readonly ResourceKey SetupDeductRateLabel = ResourceKey.For("salesperson.setup.deduct_rate.label");

    /// <summary>The rate's helper — a parameter of the setting, as the earning rate's is.</summary>
    public static readonly ResourceKey SetupDeductRateHint = ResourceKey.For("salesperson.setup.deduct_rate.hint");

    /// <summary>The words the deduction rate box is also searched by.</summary>
    public static readonly ResourceKey SetupDeductRateSynonyms = ResourceKey.For("salesperson.setup.deduct_rate.synonyms");

    /// <summary>The shop's deduction amount's name on the general settings page.</summary>
    public static readonly ResourceKey SetupDeductFlatLabel = ResourceKey.For("salesperson.setup.deduct_flat.label");

    /// <summary>The amount's helper — what a sale leaves if nothing was put aside.</summary>
    public static readonly ResourceKey SetupDeductFlatHint = ResourceKey.For("salesperson.setup.deduct_flat.hint");

    /// <summary>The words the deduction amount box is also searched by.</summary>
    public static readonly ResourceKey SetupDeductFlatSynonyms = ResourceKey.For("salesperson.setup.deduct_flat.synonyms");

    /// <summary>The employee's own flat line's name on the person's page.</summary>
    public static readonly ResourceKey StaffFlatLabel = ResourceKey.For("salesperson.staff.flat.label");

    /// <summary>The flat line's helper — one fixed line a month, for a clerk paid no commission at all.</summary>
    public static readonly ResourceKey StaffFlatHint = ResourceKey.For("salesperson.staff.flat.hint");

    /// <summary>The unit's word for a rate's unit — both: a percent of this, plus an amount per sale.</summary>
    public static readonly ResourceKey StaffBoth = ResourceKey.For("salesperson.staff.both");

    /// <summary>The flat box's failure — blank, no amount could be taken off, or more than the month allows.</summary>
    public static readonly ResourceKey StaffAmountInvalid = ResourceKey.For("salesperson.staff.amount_invalid");

    /// <summary>The aside line's name when the deduction is an amount — what the percent line says about her rate is false here.</summary>
    public static readonly ResourceKey StaffAsideOnAmount = ResourceKey.For("salesperson.staff.aside.on_amount");
}
