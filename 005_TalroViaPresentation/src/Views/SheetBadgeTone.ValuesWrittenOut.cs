/*
 * Sheet badge tones: info, warn, neutral.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public enum SheetBadgeTone
{
    Info = 0,
    Warn = 1,
    Neutral = 2,
}
