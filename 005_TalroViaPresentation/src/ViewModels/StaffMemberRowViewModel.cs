using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of the Staff Members list.</summary>
[EditionFeature(Feature.StaffLogin)]
public sealed record StaffMemberRowViewModel(
	Guid Uid, string Name, string Phone, string RoleText, bool HasRole, string JobTitle,
	string CanSignInText, bool CanSignIn, string LastText, string StatusText, StatusTone StatusTone, bool IsLocked)
{
	/// <summary>True when a phone number is on file.</summary>
	public bool HasPhone { get { return Phone.Length > 0; } }

	/// <summary>True when the row shows a job title instead of a role.</summary>
	public bool ShowsJob { get { return !HasRole && JobTitle.Length > 0; } }

	/// <summary>True when the member cannot sign in.</summary>
	public bool CannotSignIn { get { return !CanSignIn; } }
}
