/*
 * Sheet cell alignment: start, end, centre.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public enum SheetAlign
{
    Start = 0,
    End = 1,
    Center = 2,
}
