/*
 * Checks formula text and suggests completions for a sheet column, given the text and caret
 * position.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BulkEditing)]
public interface ISheetFormulaHelp
{
    SheetFormulaState Check(int column, string text, int caret);

    SheetSuggestions Suggest(int column, string text, int caret);
}
