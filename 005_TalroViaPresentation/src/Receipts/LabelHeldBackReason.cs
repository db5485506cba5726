/*
 * Reasons a label is held back, numbered 1 to 5 and tagged with the Receipts edition feature
 * attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.Receipts)]
public enum LabelHeldBackReason
{
    FormatUnsuitable = 1,

    WrongPaper,

    LevelUnavailable,

    LevelCodeNotDrawn,

    WeighedUnavailable
}
