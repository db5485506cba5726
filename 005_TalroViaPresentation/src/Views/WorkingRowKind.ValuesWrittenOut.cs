/*
 * Working row kinds: normal, subtotal, total, muted.
 */
namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Attendance)]
public enum WorkingRowKind
{
    Normal = 0,
    Subtotal = 1,
    Total = 2,
    Muted = 3,
}
