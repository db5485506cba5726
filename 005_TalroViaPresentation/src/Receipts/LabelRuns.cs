/*
 * Declares the label cap and the outcome enums for barcode label runs. Every type here is marked
 * with the BarcodeLabels edition feature attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.BarcodeLabels)]
public enum LabelHeldBackReason
{
    FormatUnsuitable = 1,
    WrongPaper = 2,
    LevelUnavailable = 3,
    LevelCodeNotDrawn = 4,
    WeighedUnavailable = 5,
}

[EditionFeature(Feature.BarcodeLabels)]
public enum LabelLevelProblem
{
    /// <summary>
    /// None is zero, so a default LabelLevelProblem reads as no problem.
    /// </summary>
    None = 0,
    Withdrawn = 1,
    NotSold = 2,
    NoPrice = 3,
    NoBarcode = 4,
}

[EditionFeature(Feature.BarcodeLabels)]
public static class LabelRunLimits
{
    /// <summary>
    /// As a const, the value 500 is copied into each caller when that caller compiles.
    /// </summary>
    public const int MaximumLabels = 500;
}

[EditionFeature(Feature.BarcodeLabels)]
public enum LabelRunOutputKind
{
    Roll = 1,
    PreCut = 2,
    Plain = 3,
}

[EditionFeature(Feature.BarcodeLabels)]
public enum LabelRunRefusalKind
{
    MixedPapers = 1,
    LabelFitsNoPage = 2,
}

[EditionFeature(Feature.BarcodeLabels)]
public enum LabelRunSourceDocumentKind
{
    GoodsReceived = 1,
    StockCount = 2,
}
