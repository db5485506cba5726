using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// The shapes a filter's value can take on Windows -- no current filter is a choice among plugins, so the set is
/// closed.
/// </remarks>
[EditionFeature(Feature.RetailReports)]
public enum ReportFilterKind { SingleChoice = 0, MultiChoice = 1, Range = 2, Date = 3, Text = 4, Search = 5 }
