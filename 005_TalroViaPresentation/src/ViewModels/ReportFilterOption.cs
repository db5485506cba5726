using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One choice a picker shows: the value handed back and the words drawn.
/// </summary>
/// <param name="Value">The value the choice stands for.</param>
/// <param name="Text">What the filter button and the page say.</param>
[EditionFeature(Feature.Reports)]
public sealed record ReportFilterOption(string Value, string Text);
