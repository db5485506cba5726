/*
 * Editor kinds for a sheet cell, with None as zero for no editor.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public enum SheetEditor
{
    None = 0,
    Text = 1,
    Number = 2,
    Choice = 3,
    Tick = 4,
    Amount = 5,
    Action = 6,
}
