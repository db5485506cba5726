/*
 * Staff hand-over modes, where Reset and UnlockAndReset implicitly take 2 and 3 after GiveAccess.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StaffManagement)]
public enum StaffHandOverMode { GiveAccess = 1, Reset, UnlockAndReset }
