using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The three halves of a person's record, and the order a new page opens on.
/// </summary>
/// <remarks>
/// Details first: the link a roster search lands on opens to the person and nothing has to be selected for that to
/// make sense, and the screen changed exactly here when the old opening section went -- there was no other opening.
/// </remarks>
[EditionFeature(Feature.StaffManagement)]
public enum StaffPageSection { Details = 0, Access = 1, Activity = 2 }
