using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// What the result surface shows. On Avalonia this is the page's <c>PageState</c>; on Windows it lives at the top
/// level because the per-report ViewModel and the surface are different types and no enclosing type exists to hang it
/// under -- same five values, same meanings, and a fourth state added to one without the other simply does not exist
/// here.
/// </remarks>
[EditionFeature(Feature.RetailReports)]
public enum ReportPageState { Idle = 0, Loading = 1, Ready = 2, Empty = 3, Blocked = 4 }
