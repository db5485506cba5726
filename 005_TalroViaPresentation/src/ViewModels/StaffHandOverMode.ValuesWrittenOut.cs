/*
 * Staff hand-over modes: give access, reset, unlock and reset.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Staff)]
public enum StaffHandOverMode
{
    GiveAccess = 1,
    Reset = 2,
    UnlockAndReset = 3,
}
