/*
 * Report page states: idle, loading, ready, empty, blocked.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ReportPageState
{
    Idle = 0,
    Loading = 1,
    Ready = 2,
    Empty = 3,
    Blocked = 4,
}
