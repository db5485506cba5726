/*
 * What changed in a variant choice: selection, match or ticks.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Variants)]
public enum VariantChoiceChange
{
    Selection = 0,
    Match = 1,
    Ticks = 2,
}
