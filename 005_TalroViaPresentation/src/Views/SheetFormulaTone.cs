using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Which hue a composed cell's chip is told: the reference or the error. Triggering, saving, and suggestion behaviour
/// live in the owning composed surface instead -- not because chips are graphical, but because one surface's save is not
/// every cell's truth.
/// </summary>
[EditionFeature(Feature.SheetFormulaColumns)]
public enum SheetFormulaTone { Reference, Error }
