/*
 * Chart series kinds: period, comparison, returns.
 */
namespace TalroVia.Presentation.Views;

public enum ChartSeriesKind
{
    Period = 0,
    Comparison = 1,
    Returns = 2,
}
