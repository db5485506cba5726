using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// Which label stock the sheet is cut from.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public enum LabelPageKind
{
    /// <summary>Adhesive labels, each its own piece: the cell is what prints.</summary>
    PreCut,

    /// <summary>Plain stock the labels are cut from after printing: only this stock gets cut marks.</summary>
    Plain,
}

/// <summary>Whether the label's own long side runs along the feed.</summary>
[EditionFeature(Feature.LabelPrinting)]
public enum LabelPageOrientation
{
    /// <summary>The label's width runs along the feed, as the document was laid out.</summary>
    Upright,

    /// <summary>
    /// The label's height runs along the feed; the label is rotated for each turned cell it lands on.
    /// </summary>
    Turned,
}

/// <summary>
/// Where the labels sit on a sheet of the chosen stock, how many of them fit, and why none fit when
/// the sheet is refused.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelPageLayout(
    LabelPageKind Kind,
    int PageWidthMicrometres,
    int PageHeightMicrometres,
    IReadOnlyList<LabelPageCell> Cells,
    int PerSheet,
    int StartLabel,
    int CornerMicrometres,
    int Columns,
    int Rows,
    int LabelWidthMicrometres,
    int LabelHeightMicrometres,
    int MarginMicrometres,
    int GapMicrometres,
    LabelCutStyle? Cut,
    LabelPageOrientation Orientation,
    int UprightCount,
    int TurnedCount,
    LabelPageRefusal? Refusal)
{
    /// <summary>Cells a partial first sheet leaves free: only a pre-cut sheet has them.</summary>
    public int FreeFromStart => Kind == LabelPageKind.PreCut
        ? PerSheet - StartLabel + 1
        : PerSheet;

    /// <summary>Whether the document fits the paper at all.</summary>
    public bool Fits => PerSheet > 0;
}

/// <summary>How far a print run has to go: the pages it takes, and where the run ends.</summary>
[EditionFeature(Feature.LabelPrinting)]
public readonly record struct LabelRunPages(int Sheets, int NextStartLabel);

/// <summary>How a sheet is rastered: resolution, cut marks, outlines and the position correction.</summary>
[EditionFeature(Feature.LabelPrinting)]
public readonly record struct LabelPageOptions(
    int DotsPerInch,
    bool CutMarks = false,
    bool Outlines = false,
    int NudgeXMicrometres = 0,
    int NudgeYMicrometres = 0);
