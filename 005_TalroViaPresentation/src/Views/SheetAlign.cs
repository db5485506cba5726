using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>How a cell's text sits — numbers are read as columns, so they read leading-in, not centred.</summary>
[EditionFeature(Feature.SheetFormulaColumns)]
public enum SheetAlign { Start, End, Center }
