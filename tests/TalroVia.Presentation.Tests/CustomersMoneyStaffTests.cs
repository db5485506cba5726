using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Customers;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>
/// The customers, money and staff pages as the host composes them, signed in as the administrator: credit received on
/// the credit page, the customer's statement lines, attendance marked on the Today tab and the staff pay list.
/// </summary>
public sealed class CustomersMoneyStaffTests
{
    private sealed record Shop(string Folder, LaunchResult Launch, ApplicationHost Host, ShellViewModel Shell, Window Window) : IDisposable
    {
        public Control Open(NavigationDestination destination)
        {
            List<Control> shown = [];
            Host.ComposeStartupScreen(shown.Add);
            if (Shell.Selected?.Destination == destination)
            {
                Shell.NavigateTo(NavigationDestination.CustomerList == destination ? NavigationDestination.CustomerCredit : NavigationDestination.CustomerList);
            }

            shown.Clear();
            Shell.NavigateTo(destination);
            Control page = Assert.Single(shown);
            Window.Content = page;
            Window.UpdateLayout();
            return page;
        }

        public void Dispose()
        {
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            Launch.Dispose();
            Directory.Delete(Folder, recursive: true);
        }
    }

    private static async Task<Shop> SignedInAsync()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        Assert.Equal(UsernameVerdict.Valid, Username.TryCreate("owner", out Username name));
        Guid owner = Guid.NewGuid();
        host.Users.Add(new User { Uid = owner, Username = name, BranchUid = host.BranchUid, IsAdministrator = true, Status = UserStatus.Active, DisplayName = "Owner" });
        host.UserRoles.Assign(owner, ShippedRoles.AdministratorUid);
        host.Permissions.SignIn(owner);
        host.ComposeStartupScreen(_ => { });
        ShellViewModel shell = host.ComposeShell();
        shell.ApplyPermissions(host.Permissions);
        Window window = new() { Width = 1400, Height = 900 };
        window.Show();
        return new Shop(folder, launch, host, shell, window);
    }

    /// <summary>A customer who owes 1,000 through an opening balance.</summary>
    private static async Task<Guid> CustomerOwingAsync(Shop shop)
    {
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        customers.BeginCreate();
        customers.Form.NameField.Text = "Bilal Traders";
        customers.Form.PhoneField.Text = "0301 7654321";
        Assert.True(await customers.SaveAsync());
        Guid uid = Assert.Single(customers.Rows, row => row.Name == "Bilal Traders").Uid;
        var opening = await shop.Host.Khata.SetOpeningBalance.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new OpeningBalanceEntry(uid, Money.FromDecimal(1000m, shop.Host.BaseCurrency), true, shop.Host.Clock.Effective.AddDays(-1), string.Empty));
        Assert.Equal(GuardVerdict.Executed, opening.Verdict);
        return uid;
    }

    [AvaloniaFact]
    public async Task Money_received_on_the_credit_page_shows_on_the_customers_statement()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);

        var credit = (CreditPageViewModel)Assert.IsType<CreditPageView>(shop.Open(NavigationDestination.CustomerCredit)).DataContext!;
        await credit.LoadAsync();
        CreditRowViewModel row = Assert.Single(credit.Rows, candidate => candidate.Uid == uid);
        Assert.True(row.CanReceive);
        await credit.ReceiveFromAsync(row);
        Assert.True(credit.Receive.IsOpen);
        credit.Receive.AmountText = "400";
        Assert.Equal(CustomerPaymentVerdict.Recorded, await credit.Receive.ReceiveAsync());

        // The whole account runs from the opening balance to what is owed now.
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        await customers.OpenAsync(Assert.Single(customers.Rows, candidate => candidate.Uid == uid));
        Assert.Contains("1,000", customers.Account!.Lines[^1].Balance);
        Assert.Contains("600", customers.Account.Lines[0].Balance);

        var statements = (CustomerStatementsViewModel)shop.Open(NavigationDestination.CustomerStatements).DataContext!;
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        await statements.OpenAsync(uid, new ReportRange(today.AddDays(-(today.Day - 1)).AddMonths(-1), today));
        Assert.True(statements.HasRows);
        Assert.Contains(statements.Rows, line => line.Got.Contains("400"));
        Assert.Contains("600", statements.Figures.Last().Value);
    }

    [AvaloniaFact]
    public async Task A_staff_member_marked_in_on_the_today_tab_and_the_pay_list_loads()
    {
        using Shop shop = await SignedInAsync();

        var attendance = (StaffAttendancePageViewModel)shop.Open(NavigationDestination.StaffAttendance).DataContext!;
        await attendance.LoadAsync();
        Assert.IsType<AttendanceTodayView>(shop.Window.GetVisualDescendants().OfType<AttendanceTodayView>().Single());
        AttendanceTodayRowViewModel person = Assert.Single(attendance.Today.Rows);
        Assert.True(person.ShowsCameInNow);
        Assert.False(person.HasIn);
        person.Clock(cameIn: true);
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        await attendance.Today.RefreshAsync();
        Assert.True(Assert.Single(attendance.Today.Rows).HasIn);

        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        Assert.False(pay.HasLoadFailure, pay.LoadFailure);
        Assert.True(pay.ShowsContent);
    }
}
