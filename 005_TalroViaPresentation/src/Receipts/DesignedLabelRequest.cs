using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// What to put on a run of labels, with which design, and how many copies.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.LabelDesigner)]
public readonly record struct DesignedLabelRequest(
    LabelSubject Subject, LabelRunDesign Design, int Copies, bool SkuAsBarcode = false);

/// <summary>
/// How a run is printed: on a roll at the printer's own dots per inch, or on pre-cut or plain
/// sheets.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.LabelDesigner)]
public sealed record LabelRunOutput
{
    private LabelRunOutput(
        LabelRunOutputKind kind, int rollDotsPerInch, int startLabel,
        int nudgeX, int nudgeY, LabelCutStyle cut)
    {
        Kind = kind;
        RollDotsPerInch = rollDotsPerInch;
        StartLabel = startLabel;
        NudgeXMicrometres = nudgeX;
        NudgeYMicrometres = nudgeY;
        Cut = cut;
    }

    public LabelRunOutputKind Kind { get; }

    public bool IsSheet => Kind != LabelRunOutputKind.Roll;

    /// <summary>
    /// Sheets always print at 300 dots per inch, whatever printer is used; RollDotsPerInch is zero
    /// for them.
    /// </summary>
    public int DotsPerInch => IsSheet ? 300 : RollDotsPerInch;

    public int RollDotsPerInch { get; }

    public int StartLabel { get; }

    public int NudgeXMicrometres { get; }

    public int NudgeYMicrometres { get; }

    public LabelCutStyle Cut { get; }

    /// <summary>A roll, printed at the printer's own dots per inch.</summary>
    public static LabelRunOutput Roll(int printerDotsPerInch)
    {
        // A roll always starts at label one, with no nudge and no cutting.
        ArgumentOutOfRangeException.ThrowIfLessThan(printerDotsPerInch, 1);

        return new(
            LabelRunOutputKind.Roll, printerDotsPerInch, 1, 0, 0, default);
    }

    /// <summary>
    /// Pre-cut sheets, starting at the slot named, so a page with some of its slots
    /// already used can be finished. The nudge shifts the whole print.
    /// </summary>
    public static LabelRunOutput PreCut(int startLabel = 1, 
        int nudgeXMicrometres = 0, int nudgeYMicrometres = 0) =>
        new(LabelRunOutputKind.PreCut, 0, Math.Max(1, startLabel), 
            nudgeXMicrometres, nudgeYMicrometres, default);

    /// <summary>
    /// Plain sheets, cut as asked.
    /// </summary>
    public static LabelRunOutput Plain(LabelCutStyle cut = default) =>
        new(LabelRunOutputKind.Plain, 0, 1, 0, 0, cut);
}

/// <summary>
/// One request held back from a run; Index is taken to be its place in the job's requests, with the
/// copies left unprinted and why. Unsuitable is only set for some reasons.
/// </summary>
[EditionFeature(TalroVia.Core.Editions.Feature.LabelDesigner)]
public sealed record LabelHeldBack(
    int Index, int Copies, LabelHeldBackReason Reason, LabelUnsuitable? Unsuitable = null);
