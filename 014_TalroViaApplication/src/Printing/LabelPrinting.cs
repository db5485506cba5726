using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// What a save to the stock register came back with, and the revision the caller
/// must present next time. Never an opaque boolean.
/// </summary>
[EditionFeature(Feature.AdvancedLabelDesigner)]
public readonly record struct LabelSaveOutcome(
    LabelSaveVerdict Verdict,
    int Revision,
    long UpdatedAtUtc);

/// <summary>
/// A format as it stands in the register, with everything the replacement rule may
/// need besides the layout itself.
///
/// <para>The ones the shop deleted stay here too: they are no longer offered, but
/// they are still what a tag printed before was stamped from.</para>
/// </summary>
[EditionFeature(Feature.AdvancedLabelDesigner)]
public sealed record StoredLabelStock(
    LabelStock Stock,
    bool IsActive = true,
    int Revision = 1,
    long UpdatedAtUtc = 0)
{
    /// <summary>
    /// The stock's own identity. The layout carries it and the register keys on it,
    /// so recording it again alongside would be asking for the two to disagree.
    /// Empty when the code is not a designer one.
    /// </summary>
    public Guid Uid =>
        Guid.TryParseExact(Stock.Code, "D", out var uid) ? uid : Guid.Empty;
}

/// <summary>
/// What one format does from the printer's point of view, in one place.
///
/// <para>The fields, the code kind and the name mode that come with the format are
/// what the shop gets when nothing else has been decided.</para>
///
/// <para><c>DefaultFields</c> followed by <c>OptionalFields</c> are the fields on offer.</para>
/// </summary>
[EditionFeature(Feature.AdvancedLabelDesigner)]
public sealed record LabelFormatInfo(
    LabelFormat Format,
    int MinimumWidthMicrometres,
    int MinimumHeightMicrometres,
    IReadOnlyList<LabelShownField> DefaultFields,
    IReadOnlyList<LabelShownField> OptionalFields,
    bool HasBarcode,
    bool IsQrFormat,
    bool IsShelfEdge,
    LabelCodeValue DefaultCodeValue,
    LabelNameMode DefaultNameMode = LabelNameMode.FullName)
{
    /// <summary>Every field the designer will let the shop put on, in the order it offers them.</summary>
    public IReadOnlyList<LabelShownField> OfferedFields { get; } = CreateOfferedFields(DefaultFields, OptionalFields);

    /// <summary>A format a code can go on. Not the same as <see cref="IsQrFormat"/>.</summary>
    public bool AllowsQr => HasBarcode || IsQrFormat;

    /// <summary>Whether the shop may put this field on this stock.</summary>
    public bool Offers(LabelShownField field) =>
        OfferedFields.Contains(field);

    /// <summary>
    /// Built once when the record is created, so OfferedFields reflects the lists as they stood
    /// then.
    /// </summary>
    private static IReadOnlyList<LabelShownField> CreateOfferedFields(
        IReadOnlyList<LabelShownField> defaultFields,
        IReadOnlyList<LabelShownField> optionalFields)
    {
        var count = defaultFields.Count + optionalFields.Count;
        var offered = new List<LabelShownField>(count);
        // SetCount gives the list its full length up front so the span below can be written by
        // index; the slots hold default values until both loops have filled them.
        CollectionsMarshal.SetCount(offered, count);
        // The span is only valid while the list is not resized, so nothing may be added to the
        // list between here and the return.
        var destination = CollectionsMarshal.AsSpan(offered);
        var index = 0;

        // Defaults go first so the offered order is the defaults followed by the optionals, as the
        // designer shows them. Two defaults and three optionals give five entries, indexes 0 to 4.
        foreach (var field in defaultFields)
        {
            destination[index] = field;
            index++;
        }

        // A field in both lists is kept twice, and Offers still finds it.
        foreach (var field in optionalFields)
        {
            destination[index] = field;
            index++;
        }

        // The wrapper keeps callers from casting back to the list and changing it after
        // construction.
        return new ReadOnlyCollection<LabelShownField>(offered);
    }
}
