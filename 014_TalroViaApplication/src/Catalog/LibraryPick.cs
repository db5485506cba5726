using TalroVia.Core.Devices;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One pickable product for the cashier's library tiles.
/// `<see cref="IsSerialTracked"/>` drives outbound selection: serial-tracked items DIRECT to the
/// serial picker and never get a plain-quantity requirement layered on top.
/// </summary>
public sealed record LibraryPick(
    Guid ItemUid,
    string Name,
    string Sku,
    Unit BaseUnit,
    Unit OwnUnit,
    string BaseUnitShort,
    bool TracksLot,
    bool TracksExpiry,
    bool IsSerialTracked,
    DeviceType DeviceType,
    decimal? PriceHint,
    decimal? MrpHint,
    string Detail,
    string MarkText,
    string RightTop,
    string RightBottom,
    string Note,
    IReadOnlyList<string> PackLabels,
    IReadOnlyList<LibraryPick> Options,
    Guid? ParentItemUid = null) {
    /// <summary>
    /// A row with options is a family tile; a standalone serial-tracked item has no options, so
    /// this is false for it.
    /// </summary>
    public bool IsFamily => this.Options.Count > 0;

    /// <summary>This row or any of its options is serial-tracked (standalone tracked items have no options).</summary>
    public bool TracksSerialsInFamily => this.IsSerialTracked || this.Options.Any(option => option.IsSerialTracked);

    /// <summary>
    /// Parsed PACKS arrows. Empty when the row has none.
    /// </summary>
    public IReadOnlyList<LibraryPackPick> Packs { get; init; } = Array.Empty<LibraryPackPick>();

    /// <summary>
    /// The unit coming from <c>barcode_assignments</c> PACK ROWS when this pick was reached by a
    /// scan that matched one — the source is the UNIT (never the code value), empty for every
    /// manual path.
    /// </summary>
    public string ScannedPackUnit { get; init; } = string.Empty;

    /// <summary>
    /// THE BASE ITEM'S OWN UNIT WORDS — these govern every number on THIS pick.
    /// </summary>
    public string BaseUnitName { get; init; } = string.Empty;

    /// <summary>UNIT words of the row itself (the option entry replaces the family base on its tiles).</summary>
    public string OwnUnitName { get; init; } = string.Empty;

    /// <summary>The pick's OWN note when <paramref name="packUnitCode"/> is empty — otherwise the
    /// note of that row's pack (a note belongs to the row it describes).</summary>
    public string NoteFor(string packUnitCode) =>
        string.IsNullOrEmpty(packUnitCode)
            ? this.Note
            : this.Packs.FirstOrDefault(pack => string.Equals(pack.UnitCode, packUnitCode, StringComparison.Ordinal))?.Note ?? this.Note;
}
