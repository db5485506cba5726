using System.Collections.ObjectModel;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The design of one printed label, as the cashier picked it.
/// </summary>
/// <remarks>
/// <para>
/// <b>Measurements are whole micrometres and never a float.</b> A stored
/// value is an exact integer, so it converts to the same number of dots on
/// every machine that reads it.
/// </para>
/// <para>
/// <b>The whole design is one row's worth of data.</b> Size, margins, mark,
/// orientation and content travel together, so a reprint prints what was
/// printed.
/// </para>
/// </remarks>
[EditionFeature(Feature.BarcodeLabelEngine)]
public sealed record LabelTemplate
{
    /// <summary>
    /// The smallest side the engine will print: ten millimetres.
    /// </summary>
    public const int MinimumDimensionMicrometres = 10_000;

    /// <summary>
    /// Five hundred millimetres; here to refuse nonsense rather than to
    /// limit anyone.
    /// </summary>
    public const int MaximumDimensionMicrometres = 500_000;

    /// <summary>The identity printing references.</summary>
    public Guid Uid { get; init; }

    public string Name { get; init; } = string.Empty;

    public LabelTemplateKind Kind { get; init; }

    /// <summary>
    /// What the baked template came from; empty when the cashier designed it
    /// from nothing.
    /// </summary>
    public string PresetCode { get; init; } = string.Empty;

    /// <summary>
    /// With the default size and margins, the usable area is 46,000 µm wide and 21,000 µm high.
    /// </summary>
    public int WidthMicrometres { get; init; } = 50_000;

    public int HeightMicrometres { get; init; } = 25_000;

    /// <summary>
    /// The margins mean "nothing of the design prints here".
    /// </summary>
    public int MarginLeftMicrometres { get; init; } = 2_000;

    public int MarginTopMicrometres { get; init; } = 2_000;

    public int MarginRightMicrometres { get; init; } = 2_000;

    public int MarginBottomMicrometres { get; init; } = 2_000;

    /// <summary>
    /// How far the stock moves on between labels.
    /// </summary>
    public int GapMicrometres { get; init; } = 3_000;

    public LabelMediaMark Mark { get; init; } = LabelMediaMark.Gap;

    /// <summary>
    /// The label's rotation in degrees.
    /// </summary>
    public int OrientationDegrees { get; init; }

    public int LabelsAcross { get; init; } = 1;

    /// <summary>
    /// Whether the picker offers this template.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// Whether this is the shop's default template.
    /// </summary>
    public bool IsDefault { get; init; }

    /// <summary>
    /// WithElements copies Revision and UpdatedAtUtc exactly as they are, so swapping in new
    /// elements does not change either value.
    /// </summary>
    public int Revision { get; init; } = 1;

    public long UpdatedAtUtc { get; init; }

    /// <summary>
    /// The elements, in draw order. Exposed read-only because
    /// <see cref="WithElements"/> is the only meaningful edit: it re-sorts.
    /// </summary>
    public IReadOnlyList<LabelElement> Elements { get; }

    /// <summary>
    /// Only identity, name, kind and elements are set by the constructor. Every other setting keeps
    /// its default unless an object initializer replaces it.
    /// </summary>
    public LabelTemplate(Guid uid, string name, LabelTemplateKind kind,
        IEnumerable<LabelElement> elements)
    {
        // A null or empty name throws here, so every template built through this constructor has a
        // name. The property's empty-string default only holds if an init setter replaces it
        // afterwards.
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(elements);
        Uid = uid;
        Name = name;
        Kind = kind;
        // Elements are sorted by Ordinal before anything else, so draw order follows Ordinal
        // rather than the order the caller passed them in. Lower ordinals draw first, and later
        // elements paint over them.
        var ordered = elements.OrderBy(element => element.Ordinal).ToArray();

        // Sorting alone leaves ties in the order they arrived. This check refuses any design where
        // two elements share an ordinal, so a stacking order that depends on how the input
        // happened to be ordered can never exist.
        if (ordered.Length != ordered.Select(element => element.Ordinal).Distinct().Count())
        {
            throw new ArgumentException("Two elements share an ordinal. Ordinal is z-order and the " +
                "element table's key, so a duplicate would make which of the two draws on top depend " +
                "on row order.", nameof(elements));
        }
        // The sorted array goes behind a read-only wrapper. Callers cannot reorder or add
        // elements, and a new element list has to go through WithElements, which runs this
        // constructor again.
        Elements = new ReadOnlyCollection<LabelElement>(ordered);
    }

    /// <summary>The width minus both side margins, never negative.</summary>
    public int UsableWidthMicrometres =>
        Math.Max(0, WidthMicrometres - MarginLeftMicrometres - MarginRightMicrometres);

    /// <summary>The height minus both top and bottom margins, never negative.</summary>
    public int UsableHeightMicrometres =>
        Math.Max(0, HeightMicrometres - MarginTopMicrometres - MarginBottomMicrometres);

    /// <summary>Returns a copy that draws <paramref name="elements"/>, in order.</summary>
    public LabelTemplate WithElements(IEnumerable<LabelElement> elements) => new(
        Uid, Name, Kind, elements)
    {
        PresetCode = PresetCode,
        WidthMicrometres = WidthMicrometres,
        HeightMicrometres = HeightMicrometres,
        MarginLeftMicrometres = MarginLeftMicrometres,
        MarginTopMicrometres = MarginTopMicrometres,
        MarginRightMicrometres = MarginRightMicrometres,
        MarginBottomMicrometres = MarginBottomMicrometres,
        GapMicrometres = GapMicrometres,
        Mark = Mark,
        OrientationDegrees = OrientationDegrees,
        LabelsAcross = LabelsAcross,
        IsActive = IsActive,
        IsDefault = IsDefault,
        Revision = Revision,
        UpdatedAtUtc = UpdatedAtUtc,
    };
}

/// <summary>The outcome of handling a label template.</summary>
[EditionFeature(Feature.BarcodeLabelEngine)]
public readonly record struct LabelTemplateOutcome(
    LabelTemplateVerdict Verdict,
    Guid Uid,
    IReadOnlyList<LabelRefusal> Refusals,
    int Revision = 0,
    long UpdatedAtUtc = 0);

/// <summary>A label template together with the printer's resolution.</summary>
[EditionFeature(Feature.BarcodeLabelEngine)]
public readonly record struct LabelTemplateRequest(
    LabelTemplate Design,
    int DotsPerInch);
