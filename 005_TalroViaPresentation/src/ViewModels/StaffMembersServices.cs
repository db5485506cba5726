using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Staff Members' collaborators.</summary>
[EditionFeature(Feature.StaffLogin)]
public sealed record StaffMembersServices(
	StaffMemberAdministration Administration, ViewStaffListOperation List, ViewStaffMemberOperation File,
	Func<IReadOnlyList<StaffRole>> Roles, IActorSource Actors, IWriteOwnershipQuery WriteOwnership,
	ILocaliser Localiser, IValueFormatter Formatter, Func<DateOnly> Today, Func<DateTimeOffset, DateOnly> DayOf,
	Func<int> PasswordMinimumLength, Func<UserActor, Guid, CancellationToken, Task<StaffMonthFigures>> MonthFigures,
	Func<Guid, string> ComputerName, Func<Guid, IReadOnlyList<IStaffPersonTab>>? PersonTabs = null)
{
	/// <summary>Where the window says its success and failures.</summary>
	public INotifier? Notifier { get; init; }

	/// <summary>Guards leaving an unsaved draft.</summary>
	public DraftLeaveGuard? DraftLeave { get; init; }
}
