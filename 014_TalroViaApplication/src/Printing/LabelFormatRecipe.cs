using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>
/// Turns ticked label fields into a label design — and says what did not fit.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelRecipeResult(
    LabelTemplate? Template,
    LabelUnsuitable? Unsuitable,
    IReadOnlyList<LabelLeftOut> LeftOut,
    IReadOnlyList<LabelNote> Notes,
    LabelCodeUsed Barcode,
    LabelCodeUsed Qr)
{
    /// <summary>True when there is a label to print at all.</summary>
    public bool IsOffered => Template is not null;
}

/// <summary>
/// A label format, whether it always stacks, and how it lays out its rows.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
internal sealed record RecipeSpec(
    LabelFormatInfo Info,
    bool AlwaysStack,
    Func<RecipeContext, RecipeInclusion, List<RecipeRow>> Rows);

/// <summary>
/// The fields the cashier ticked that the format offers, in one shape:
/// did this one land on the label?
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
internal sealed class RecipeInclusion
{
    /// <summary>
    /// Filled once in the constructor and never changed afterwards.
    /// </summary>
    private readonly HashSet<LabelShownField> ticked;

    public RecipeInclusion(IEnumerable<LabelShownField> shown, LabelFormatInfo info)
    {
        // Only fields the format offers are kept, so a ticked field the format lacks reads false
        // from the indexer. Ticking the same field twice keeps it once.
        ticked = new HashSet<LabelShownField>(shown.Where(info.Offers));
    }

    /// <summary>True when this one goes on the label.</summary>
    public bool this[LabelShownField field] => ticked.Contains(field);

    /// <summary>
    /// This is the live set itself, typed read-only, so it holds the offered fields with duplicates
    /// dropped and in no set order.
    /// </summary>
    public IReadOnlyCollection<LabelShownField> Ticked => ticked;
}
