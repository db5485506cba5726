using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// What one cell can be told to become — the kinds the grid already has, told apart from painting so a screen can
/// say "edit this" without knowing how a cell edits.
/// </summary>
[EditionFeature(Feature.SheetFormulaColumns)]
public enum SheetEditor { None, Text, Number, Choice, Tick, Amount, Action }
