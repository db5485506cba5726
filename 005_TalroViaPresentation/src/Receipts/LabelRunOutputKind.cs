/*
 * Output kinds are Roll 1, PreCut 2 and Plain 3, tagged with the Receipts edition feature
 * attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.Receipts)]
public enum LabelRunOutputKind
{
    Roll = 1,

    PreCut,

    Plain
}
