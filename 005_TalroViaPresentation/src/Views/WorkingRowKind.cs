using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// How a row of the shared working table is drawn -- kept apart from a full report's own table kind on both ports, so
/// one weight of drawing is still one place.
/// </summary>
/// <remarks>
/// Not <c>BrarivanTableRowKind</c>: the product grid's divider is that name's status-row form, and the two must not be
/// conflated.
/// </remarks>
[EditionFeature(Feature.AttendanceCalendar)]
public enum WorkingRowKind { Normal, Subtotal, Total, Muted }
