using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>A sheet that wants to say whether a formula it holds is over the character budget</summary>
/// <remarks>
/// Declared here so the grid need not know which screen it is on; both implementations stay identical because the count is
/// the same everywhere and counting it apart would make the budget differ by screen.
/// </remarks>
[EditionFeature(Feature.SheetFormulaColumns)]
public interface ISheetFormulaHelp
{
    /// <summary>
    /// caret is a position within text. Both members must count characters the same way.
    /// </summary>
    SheetFormulaState Check(int column, string text, int caret);
    SheetSuggestions Suggest(int column, string text, int caret);
}
