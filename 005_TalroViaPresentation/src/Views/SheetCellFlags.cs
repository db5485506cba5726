using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// What a painted cell's marks are, as one set rather than booleans -- every flag has its own named emphasis, so a lone
/// bool per mark would gain a name once it moved and the next mark would be a fifth boolean beside one already named.
/// </summary>
/// <remarks>
/// Flag values, so marks combine freely and one unknown bit is refused rather than dropped -- a preserved mark nobody
/// can draw, because the editor does not know what a vintage mark means, is still a lied-about record. Mark strings
/// are SheetMarkStrings's, which name each one exactly as it spells it in a change record; those were what a bool
/// met, and Locked had a widened reading while the others did not.
/// </remarks>
[EditionFeature(Feature.SheetFormulaColumns)]
[System.Flags]
public enum SheetCellFlags
{
    /// <summary>
    /// These are flags, so marks combine. For example, Changed | Locked = 9.
    /// </summary>
    None = 0,
    Changed = 1 << 0,
    Refused = 1 << 1,
    Advisory = 1 << 2,
    /// <summary>
    /// Locked alone carries a widened reading of its mark string.
    /// </summary>
    Locked = 1 << 3,
    Muted = 1 << 4,
    Italic = 1 << 5,
    /// <remarks>A measured amount's emphasis -- its size is its row's, so it is an emphasis and never a size.</remarks>
    Strong = 1 << 6,
    TickOn = 1 << 7,
    DeltaDown = 1 << 8,
    DeltaUp = 1 << 9,
    TonePositive = 1 << 10,
    ToneNegative = 1 << 11,
    /// <remarks>A composed box's reference or error chip -- one visible inset pill over the ordinary text field.</remarks>
    Chip = 1 << 12,
    /// <remarks>The most recently addressed formula chip gets rounded hover transport; every other chip stays square.</remarks>
    HoverChip = 1 << 13
}
