using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// What one filter says now: the key it is the answer to, the chosen <c>Values</c>, the dates a date-range filter
/// chose — either end may be absent — and the words drawn.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed record ReportFilterValue(string Key, IReadOnlyList<string> Values, string? From = null, string? To = null, string? Text = null);
