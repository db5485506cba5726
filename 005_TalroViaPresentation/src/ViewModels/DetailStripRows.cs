using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

// ---------------------------------------------------------------
//  ItemDetailViewModel's display rows.
// ---------------------------------------------------------------

/// <summary>
/// One storage-place catalog row. Empty = no per-place breakdown
/// exists (a place-less item), so the view shows an empty-state cue
/// rather than a lying "0".
/// </summary>
public sealed record DetailPlaceRow(string Name, string Quantity, bool IsEmpty);

/// <summary>
/// One barcode on an item. Label is empty for the primary.
/// </summary>
public sealed record DetailBarcodeRow(string Value, string Label)
{
    /// <summary>
    /// Empty Label marks the primary barcode, so the view shows no label slot for it.
    /// </summary>
    public bool HasLabel => Label.Length > 0;
}

/// <summary>
/// One pack size option Base (retail) / Box (wholesale) /
/// Piece. The row is pure metadata.
/// </summary>
public sealed record DetailPackRow(string Label, StatusTone Tone, string Holds,
    string Price, string Mrp, string Sold, bool IsDefault)
{
    /// <summary>
    /// Exactly one of the four tone flags is true for Neutral, Info, Positive or Warn; any other
    /// StatusTone value leaves all four false, so the view draws no tone.
    /// </summary>
    public bool IsGrey => Tone == StatusTone.Neutral;
    public bool IsBlue => Tone == StatusTone.Info;
    public bool IsGreen => Tone == StatusTone.Positive;
    public bool IsAmber => Tone == StatusTone.Warn;
}

/// <summary>
/// One stock lot, "Lot 24318 - expires ...". Lot numbers are user data
/// rendered verbatim; Never concatenated into translated text.
/// </summary>
public sealed record DetailLotRow(string Number, string Expires, string Status,
    StatusTone Tone, string Quantity);

/// <summary>
/// One unit; serialised goods only. Condition, Pta and Extra may be empty.
/// </summary>
public sealed record DetailUnitRow(string Codes, string Price, string Condition,
    StatusTone ConditionTone, string Pta, StatusTone PtaTone, string CameIn,
    string Extra)
{
    /// <summary>
    /// Each flag is a length test and never a null check, so callers pass an empty string, not
    /// null, for an absent condition, PTA or extra detail.
    /// </summary>
    public bool HasCondition => Condition.Length > 0;
    public bool HasPta => Pta.Length > 0;
    public bool HasExtra => Extra.Length > 0;
}
