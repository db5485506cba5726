/*
 * Composes the four staff pages: members, roles, attendance and pay. Each method returns early,
 * leaving screen untouched, unless the destination matches and Permissions.UserUid is set. When
 * both hold, it builds a services bundle from host members, sets Notifier and DraftLeave on it,
 * and starts the page view model's load without awaiting it. It then sets screen to the page view,
 * with the view model as DataContext. The members page needs staffReportReader to be opened first
 * and throws InvalidOperationException if it was not.
 */
using Avalonia.Controls;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    private void ComposeStaffMembersPage(
        NavigationDestination destination,
        ReportIntent intent,
        ref Control? screen)
    {
        // A mismatched destination or a missing user leaves screen exactly as the caller passed
        // it, so another composer can still fill it.
        if (destination != NavigationDestination.StaffMembers || this.Permissions.UserUid is null)
        {
            return;
        }

        // The throw expression fails composition at once if ConstructStaffReportReader has not
        // opened the reader.
        var staffAudit = new AuditQueryStore(this.staffReportReader
            ?? throw new InvalidOperationException("The staff audit reader is opened before the Staff page is composed."));
        // The day mapping calls BusinessCalendar() on every conversion, so calendar changes after
        // composition are picked up.
        var staffDirectory = new StaffDirectory(
            this.Users,
            this.UserRoles,
            this.Credentials,
            this.AuthFailures,
            this.CredentialPolicies,
            new StaffActivityReader(staffAudit),
            this.Clock,
            instant => this.BusinessCalendar().DayOf(instant));
        // Starts as null; ComposeStaffArchiveCheck may assign it through the ref. If it does not,
        // null is passed to StaffMemberAdministration.
        IStaffArchiveCheck? staffArchiveCheck = null;
        this.ComposeStaffArchiveCheck(ref staffArchiveCheck);
        var staffAdministration = new StaffMemberAdministration(
            this.Users,
            this.UsernameReservations,
            this.Roles,
            this.UserRoles,
            this.Credentials,
            this.AuthFailures,
            this.UserAdministration,
            this.RoleAdministration,
            this.Ids,
            this.Audit,
            this.BranchUid,
            () => this.RegisterUid,
            new BranchRoleSource(token => this.BranchRole.CurrentAsync(token)),
            staffArchiveCheck);
        var staffMembers = new StaffMembersPageViewModel(
            new StaffMembersServices(
                staffAdministration,
                new ViewStaffListOperation(staffDirectory, this.Audit, this.BranchUid, () => this.RegisterUid),
                new ViewStaffMemberOperation(staffDirectory, this.Audit, this.BranchUid, () => this.RegisterUid),
                () =>
                {
                    // A fresh list is built on each call of this delegate. Archived roles are
                    // dropped, the role whose Uid is AdministratorUid sorts first (key 0), and the
                    // rest follow by name, case-insensitive. For example, roles named buyer, Owner
                    // (with AdministratorUid) and Cashier come out as Owner, buyer, Cashier.
                    var roles = new List<StaffRole>();
                    roles.AddRange(
                        this.Roles.List()
                            .Where(role => !role.IsArchived)
                            .OrderBy(role => role.Uid == ShippedRoles.AdministratorUid ? 0 : 1)
                            .ThenBy(role => role.Name, StringComparer.CurrentCultureIgnoreCase)
                            .Select(role => new StaffRole(role.Uid, role.Name)));
                    return roles;
                },
                this.Permissions,
                this.WriteOwnership,
                this.InterfaceLanguages,
                this.FormatterNow(),
                () => this.BusinessCalendar().DayOf(this.Clock.Effective),
                instant => this.BusinessCalendar().DayOf(instant),
                () => this.UserAdministration.PasswordMinimumLength,
                this.StaffMonthFiguresAsync,
                staffId => this.Registers.Find(staffId)?.Name ?? string.Empty,
                staffUid =>
                {
                    // Tabs are rebuilt on each call for the given person. The person tabs are
                    // added before the commission tab, and this sets their order.
                    var tabs = new List<IStaffPersonTab>();
                    this.AddStaffPersonTabs(staffUid, staffAdministration, tabs);
                    this.AddStaffCommissionTab(staffUid, tabs);
                    return tabs;
                })
            {
                // Set through an object initializer on the services bundle rather than passed to
                // the constructor; the roles and attendance pages use the same pattern.
                Notifier = this.Notifier,
                DraftLeave = this.DraftLeave,
            });
        // The load is started and its task discarded, so the view below is created while loading
        // is still under way.
        _ = staffMembers.LoadAsync();
        screen = new StaffMembersPageView
        {
            DataContext = staffMembers,
        };
    }

    private void ComposeStaffRolesPage(
        NavigationDestination destination,
        ReportIntent intent,
        ref Control? screen)
    {
        if (destination != NavigationDestination.StaffRoles || this.Permissions.UserUid is null)
        {
            return;
        }

        // Unlike most delegates in this file, RegisterUid is passed here as a value, so this
        // reader keeps the register that was current when the page was composed.
        var roleHistory = new RoleHistoryReader(
            new SqliteRoleHistorySource(this.writer),
            this.Roles,
            this.Audit,
            this.BranchUid,
            this.RegisterUid);
        var staffRoles = new StaffRolesPageViewModel(
            new StaffRolesServices(
                this.RoleAdministration,
                new RoleCopier(this.RoleAdministration, this.Roles),
                roleHistory,
                this.Roles,
                this.UserRoles,
                this.Users,
                this.Permissions,
                this.WriteOwnership,
                this.InterfaceLanguages,
                this.FormatterNow(),
                this.BaseCurrency,
                () => this.RegisterUid is { } uid ? this.Registers.Find(uid)?.Name ?? string.Empty : string.Empty,
                () => this.Clock.Effective)
            {
                Notifier = this.Notifier,
                DraftLeave = this.DraftLeave,
            });
        staffRoles.LoadAsync();
        screen = new StaffRolesPageView
        {
            DataContext = staffRoles,
        };
    }

    private void ComposeStaffAttendancePage(
        NavigationDestination destination,
        ReportIntent intent,
        ref Control? screen)
    {
        if (destination != NavigationDestination.StaffAttendance || this.Permissions.UserUid is null)
        {
            return;
        }

        var operations = this.StaffPay;
        // One role source is shared by the attendance facts operation and the day pay effect
        // operation.
        var staffClaims = new BranchRoleSource(token => this.BranchRole.CurrentAsync(token));
        // Apart from the two view operations built here, every staff pay operation comes from the
        // host's StaffPay bundle, which is read once into operations.
        var attendance = new StaffAttendancePageViewModel(
            new StaffAttendanceServices(
                operations.Today,
                operations.Register,
                operations.Day,
                operations.MissingExits,
                new ViewAttendanceFactsOperation(
                    operations.Services,
                    this.Audit,
                    this.BranchUid,
                    () => this.RegisterUid,
                    staffClaims),
                new ViewDayPayEffectOperation(
                    operations.Services,
                    this.Audit,
                    this.BranchUid,
                    () => this.RegisterUid,
                    staffClaims),
                operations.MarkDay,
                operations.MarkEveryone,
                operations.ClockNow,
                operations.SetTimes,
                this.Permissions,
                this.InterfaceLanguages,
                this.FormatterNow(),
                () => this.BusinessCalendar().DayOf(this.Clock.Effective),
                () => this.Ids.NewId(),
                () => this.Clock.Effective,
                staffId => this.Registers.Find(staffId)?.Name ?? string.Empty)
            {
                Notifier = this.Notifier,
                DraftLeave = this.DraftLeave,
            });
        _ = attendance.LoadAsync();
        screen = new StaffAttendancePageView
        {
            DataContext = attendance,
        };
    }

    /// <summary>Composes the staff pay page, opening it on a payslip that was handed over, if any.</summary>
    private void ComposeStaffPayPage(NavigationDestination destination, ReportIntent intent, ref Control? screen)
    {
        // The same destination and signed-in user guard as the other staff pages.
        if (destination != NavigationDestination.StaffPay || this.Permissions.UserUid is null)
        {
            return;
        }

        var staffPay = new StaffPayPageViewModel(this.BuildStaffPayPageServices());
        // Any pending payslip person is applied through StartAtPayslip before LoadAsync starts, so
        // the first load already knows which payslip to open.
        if (this.TakePendingPayslip() is { } person)
        {
            staffPay.StartAtPayslip(person);
        }

        _ = staffPay.LoadAsync();
        screen = new StaffPayPageView
        {
            DataContext = staffPay,
        };
    }
}
