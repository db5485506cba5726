/*
 * Emphasis kinds: plain, strong, positive, negative.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.SerialTracking)]
public enum EmphasisKind
{
    Plain = 0,
    Strong = 1,
    Positive = 2,
    Negative = 3,
}
