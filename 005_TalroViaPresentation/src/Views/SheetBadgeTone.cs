using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>Which of the three chip hues — muted, so a chip points without shouting from every row.</summary>
[EditionFeature(Feature.SheetFormulaColumns)]
public enum SheetBadgeTone { Info, Warn, Neutral }
