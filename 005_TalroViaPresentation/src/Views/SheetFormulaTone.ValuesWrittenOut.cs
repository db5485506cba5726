/*
 * Formula highlight tones: reference or error.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public enum SheetFormulaTone
{
    Reference = 0,
    Error = 1,
}
