using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// How a widget can be <i>used</i>, as distinct from whether its snapshot may be quoted.
///
/// A widget can be quotable and still not be something a reader can re-run: most of the
/// catalogue is a report cut from one column at a time, so selecting a day or a product there
/// has no meaning - the same reason the executable-report contract already refuses a payload
/// it cannot replay. A reader must be able to tell, from the widget alone, whether an
/// ApplyAsync will ever notice its selection.
/// </summary>
[EditionFeature(Feature.InventoryStock)]
public enum WidgetFilterability
{
    /// <summary>One cut of its column at a time. Cannot be filtered in use.</summary>
    None = 0,

    /// <summary>Re-cuts by the selection's product and period together.</summary>
    Filtered = 1,

    /// <summary>Re-cuts by period only; a product pick is rejected.</summary>
    PeriodOnly = 2,

    /// <summary>A position at an instant rather than over a span. Nothing to filter by.</summary>
    PositionAtAnInstant = 3,
}
