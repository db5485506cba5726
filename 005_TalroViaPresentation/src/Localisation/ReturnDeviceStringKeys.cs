using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the return flow's device verification — its line notes, watermark and
/// matched / not-matched cues — in the shared catalogue.
/// </summary>
[EditionFeature(Feature.AdvancedInventory)]
public static class ReturnDeviceStringKeys
{
    /// <summary> "Give the device's IMEI and serial number — either one." — the touched line's note as the flow stands. </summary>
    public static readonly ResourceKey LineNoteEither = ResourceKey.For("sales.return_flow.device.line_note_either");

    /// <summary> "IMEI" — the touched line's note when the business records no serial numbers. </summary>
    public static readonly ResourceKey LineNote = ResourceKey.For("sales.return_flow.device.line_note");

    /// <summary> "Device" — the verification section's own label (it differs from the search box's field name on purpose). </summary>
    public static readonly ResourceKey Label = ResourceKey.For("sales.return_flow.device.label");

    /// <summary> "Required: the customer returns a unit of this kind." — the done action's disabled tip. </summary>
    public static readonly ResourceKey Required = ResourceKey.For("sales.return_flow.device.required");

    /// <summary> "Give the IMEI or the serial number." — the verification box's watermark, both numbers on offer. </summary>
    public static readonly ResourceKey Placeholder = ResourceKey.For("sales.return_flow.device.placeholder");

    /// <summary> "✓ Matched" — the one header cue when the entered number is the sold unit's. </summary>
    public static readonly ResourceKey Matched = ResourceKey.For("sales.return_flow.device.matched");

    /// <summary> "✗ Not matched" — the header cue when it is not. </summary>
    public static readonly ResourceKey NotMatched = ResourceKey.For("sales.return_flow.device.not_matched");

    /// <summary> "IMEI" — the severity labels' way of naming the unit's own number when it is one's first. </summary>
    public static readonly ResourceKey CodeImei = ResourceKey.For("sales.return_flow.device.code_imei");

    /// <summary> "serial number" — the same, for the number's second chance. </summary>
    public static readonly ResourceKey CodeSerial = ResourceKey.For("sales.return_flow.device.code_serial");

    /// <summary> A unit's two codes, each already named. </summary>
    public static readonly ResourceKey CodesEither = ResourceKey.For("sales.return_flow.device.codes_either");

    /// <summary> "✗ Not matched — sold to {0}; this is {1}." — the header cue in a return with no line box to touch, naming both. </summary>
    public static readonly ResourceKey MismatchLead = ResourceKey.For("sales.return_flow.device.mismatch_lead");

    /// <summary>The header cue when the entered code is the unit sold on another line of the same sale.</summary>
    public static readonly ResourceKey OtherLine = ResourceKey.For("sales.return_flow.device.other_line");

    /// <summary> "The refund is taken only with the code of the unit sold on this line." — continues the mismatch cue. </summary>
    public static readonly ResourceKey MismatchText = ResourceKey.For("sales.return_flow.device.mismatch_text");

    /// <summary> "✓ Matched — sold to {0}, and {1}." — the matched cue's successful-identification sentence, with the unit's facts. </summary>
    public static readonly ResourceKey ThenLead = ResourceKey.For("sales.return_flow.device.then_lead");

    /// <summary> "✓ Matched — sold to {0}, and {1}, {2}." — the matched cue's sentence, with the unit's key step. </summary>
    public static readonly ResourceKey ThenRest = ResourceKey.For("sales.return_flow.device.then_rest");

    /// <summary> "✓ Matched — sold to {0}, and {1}." — the last disjunct: verification agreed, and there were no owed details to show. </summary>
    public static readonly ResourceKey ThenNone = ResourceKey.For("sales.return_flow.device.then_none");

    /// <summary> "{0}, {1}" — the separator between the facts the matched cue composes; the first fact that follows it carries the terminal mark. </summary>
    public static readonly ResourceKey FactsJoin = ResourceKey.For("sales.return_flow.device.facts_join");

    /// <summary> "in the cover." — the cover gloss in the matched cue's sentence. </summary>
    public static readonly ResourceKey InCover = ResourceKey.For("sales.return_flow.device.in_cover");

    /// <summary> "outside it." — the cover gloss in the matched cue's sentence. </summary>
    public static readonly ResourceKey OutOfCover = ResourceKey.For("sales.return_flow.device.out_of_cover");

    /// <summary> "it goes to your lead." — the unnamed-card step in the matched cue's sentence. </summary>
    public static readonly ResourceKey GoesToLead = ResourceKey.For("sales.return_flow.device.goes_to_lead");

    /// <summary> "{0} takes it in and taps it to your card." — the named-card step, still the lead shop. </summary>
    public static readonly ResourceKey GoesToNamedLead = ResourceKey.For("sales.return_flow.device.goes_to_named_lead");

    /// <summary> "it goes back to stock." — the inventory intent in the matched cue's sentence. </summary>
    public static readonly ResourceKey GoesToInStock = ResourceKey.For("sales.return_flow.device.goes_to_in_stock");

    /// <summary> "it is checked before it returns to stock." — the card-first intent: the shelf states carry the step, not its destination. </summary>
    public static readonly ResourceKey GoesToCheck = ResourceKey.For("sales.return_flow.device.goes_to_check");

    /// <summary> "it is written off." — the sole-unit card-first intent. </summary>
    public static readonly ResourceKey GoesToWrittenOff = ResourceKey.For("sales.return_flow.device.goes_to_written_off");
}
