using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>Resolves a printer's caption words from the localiser — the one place the edition
/// reads its display words into the plain set the print path carries (the caption
/// words are display words resolved at the point of presentation; the laser works from its
/// best copy).</summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class LabelCaptionText
{
    /// <summary>The caption set in the language the cashier reads. ResolveWithFallback defaults
    /// ("SKU", "UNTIL"…) still print on screens that pass no set, but every w-mm-h-print surface
    /// SHOULD pass this — a tiny roll label that ignores it prints each caption seven times over.</summary>
    public static LabelCaptions From(ILocaliser localiser)
    {
        // Fails at once on a null localiser rather than handing back captions that were never
        // resolved.
        ArgumentNullException.ThrowIfNull(localiser);
        // The arguments are passed by position, so this order must match the LabelCaptions
        // constructor's parameter order; swapping two would print the wrong caption with no error.
        return new LabelCaptions(
            localiser.Text(LabelStringKeys.CaptionMrp), localiser.Text(LabelStringKeys.CaptionBatch),
            localiser.Text(LabelStringKeys.CaptionExpiry), localiser.Text(LabelStringKeys.CaptionManufactured),
            localiser.Text(LabelStringKeys.CaptionSku), localiser.Text(LabelStringKeys.CaptionWarranty),
            localiser.Text(LabelStringKeys.CaptionPhone), localiser.Text(LabelStringKeys.CaptionBrand),
            localiser.Text(LabelStringKeys.CaptionWas), localiser.Text(LabelStringKeys.CaptionNow),
            localiser.Text(LabelStringKeys.CaptionUntil));
    }
}
