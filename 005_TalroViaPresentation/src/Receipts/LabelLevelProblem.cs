/*
 * None is 0 and so the default; the four problems follow as 1 to 4.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.Receipts)]
public enum LabelLevelProblem
{
    None = 0,

    Withdrawn,

    NotSold,

    NoPrice,

    NoBarcode
}
