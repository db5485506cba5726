/*
 * Holds six static read-only resource keys for the staff navigation and menu entries and for the
 * staff pay line of the cash flow. The attendance, pay and cash flow ids sit under staff.menu,
 * while the rest sit under staff.nav.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;
public static class StaffStringKeys
{
	public static readonly ResourceKey NavigationStaff = ResourceKey.For("staff.nav.head");
	public static readonly ResourceKey NavigationMembers = ResourceKey.For("staff.nav.members");
	public static readonly ResourceKey NavigationRoles = ResourceKey.For("staff.nav.roles");
	public static readonly ResourceKey NavigationAttendance = ResourceKey.For("staff.menu.attendance");
	public static readonly ResourceKey NavigationPay = ResourceKey.For("staff.menu.pay");
	public static readonly ResourceKey CashFlowStaffPay = ResourceKey.For("staff.menu.cashflow.staff");
}
