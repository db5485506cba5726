namespace TalroVia.Presentation.Views;

/// <remarks>
/// Lives here rather than in the view model because a result that shipped under the wrong class is a thermal print
/// failure, not a screen one -- see <c>ResultPlacement.Materialise</c>.
/// </remarks>
public enum ResultTone { Success, Warning, Danger }
