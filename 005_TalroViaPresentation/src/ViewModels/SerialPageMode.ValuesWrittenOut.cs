/*
 * Serial page modes: list, single unit, or adding.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.SerialTracking)]
public enum SerialPageMode
{
    List = 0,
    Unit = 1,
    Add = 2,
}
