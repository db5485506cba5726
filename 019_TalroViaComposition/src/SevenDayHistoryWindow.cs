namespace TalroVia.Composition;

using System;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;

[EditionFeature(Feature.None)]
internal sealed class SevenDayHistoryWindow : ISaleHistoryWindow
{
    /// <summary>
    /// Today is read on every call, so the window moves with the clock; for example, the 10th gives
    /// the 4th.
    /// </summary>
    private readonly Func<DateOnly> _today;

    public SevenDayHistoryWindow(Func<DateOnly> today) => _today = today;

    // Zawsze ostatnie 7 dni kalendarzowych (today - 6) -
    // okno przesuwa sie z zegarem.
    public DateOnly? EarliestBusinessDay() => _today().AddDays(-6);
}
