using Avalonia.Headless.XUnit;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Application.Tests.Persistence;
using TalroVia.Core.Auditing;
using TalroVia.Core.Formatting;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Tests;

/// <summary>The customers screen's view model over the real Application services and the SQLite stores.</summary>
public sealed class CustomersScreenTests
{
    private sealed class NoAlerts : IAuditAlertSink
    {
        public void Raise(AuditWriteFailure failure, bool persisted) { }
    }

    private sealed class NoLanguageChoice : IInterfaceLanguageStore
    {
        public bool TryRead(Guid user, out LanguageTag language) { language = LanguageTag.English; return false; }
        public void Write(Guid user, LanguageTag language) { }
    }

    [AvaloniaFact]
    public async Task A_customer_entered_in_the_drawer_is_saved_and_listed()
    {
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-customers-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            TestClock clock = new();
            Uuid7Generator ids = new(clock, clock);
            var writer = launch.Writer!;
            using AuditWriterService audit = new(writer, clock, ids, new NoAlerts(), () => TimeConfidence.Trusted, new AuditTerminal(launch.DeviceOrdinal, "1.0.0"));
            SqliteCustomerStore customers = new(writer, Currency.Pkr, ids, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
            SqliteCustomerGroupStore groups = new(writer, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
            PermissionSession session = new(_ => PermissionResolver.Resolve(isAdministrator: true, ShippedRoles.All().Where(role => role.Uid == ShippedRoles.AdministratorUid)));
            session.SignIn(Guid.NewGuid());
            InterfaceLanguage language = new(new EmbeddedCatalogSource(), new NoLanguageChoice(), MissingResourcePolicy.Raise);

            CustomersViewModel screen = new(language, new ValueFormatter(FormatProfile.Default, BusinessTimeZone.Resolve("UTC")),
                new CustomerBookQuery(new SqliteCustomerBookStore(writer, Currency.Pkr), audit, launch.SystemBranchUid, null),
                new CustomerAdministration(customers, groups, ids, audit, launch.SystemBranchUid, null, Currency.Pkr),
                customers, session, session, Currency.Pkr, null, NullNotifier.Instance, null);

            screen.BeginCreate();
            screen.Form.NameField.Text = "Ayesha Khan";
            // A phone of 17 digits is refused on Save with its message; the single row read below shows it stored nothing.
            screen.Form.PhoneField.Text = "03001234567890123";
            Assert.False(await screen.SaveAsync());
            Assert.Equal("Enter a phone number.", screen.Form.PhoneField.Message);
            screen.Form.PhoneField.Text = "0300 1234567";
            Assert.True(await screen.SaveAsync());

            CustomerRowViewModel row = Assert.Single(screen.Rows, candidate => candidate.Name == "Ayesha Khan");
            Assert.Equal("0300 1234567", customers.Find(row.Uid)?.PrimaryPhone?.Typed);
            Assert.False(screen.IsFormShowing);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The customers page as the host composes it for the seeded shop's administrator, shown in a window.</summary>
    private static async Task<(Views.CustomersView Page, TalroVia.Composition.ApplicationHost Host, Action Close)> CustomersPageAsync()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        shell.NavigateTo(Navigation.NavigationDestination.CustomerList);
        var page = Assert.IsType<Views.CustomersView>(Assert.Single(shown));
        window.Content = page;
        window.UpdateLayout();
        return (page, host, () => { window.Close(); host.Dispose(); launch.Dispose(); Directory.Delete(folder, recursive: true); });
    }

    private static IEnumerable<T> Shown<T>(Avalonia.Visual page) where T : Avalonia.Visual
    {
        Avalonia.Controls.TopLevel.GetTopLevel(page)?.UpdateLayout();
        return Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<T>().Where(each => each.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task More_details_typed_in_the_drawer_are_saved_and_read_back_on_reopening()
    {
        var (page, _, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            Avalonia.Controls.TextBox Box(string label) => Shown<Avalonia.Controls.TextBox>(page).Single(box => Avalonia.Automation.AutomationProperties.GetName(box) == label);
            customers.BeginCreate();
            customers.Form.NameField.Text = "Zubair Ahmed";
            customers.RevealMoreDetails();
            Box("CNIC").Text = "3520288123453";
            Box("NTN").Text = "44109872";
            Box("Address").Text = "House 14, Street 9, Gulberg";
            Box("Note").Text = "Collects on Fridays";
            Assert.True(await customers.SaveAsync());

            customers.BeginEdit(Assert.Single(customers.Rows, row => row.Name == "Zubair Ahmed").Uid);
            customers.RevealMoreDetails();
            Assert.Equal(["3520288123453", "44109872", "House 14, Street 9, Gulberg", "Collects on Fridays"],
                new[] { "CNIC", "NTN", "Address", "Note" }.Select(label => Box(label).Text));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_drawer_of_a_customer_we_bought_from_on_credit_shows_what_we_owe_them()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            var actor = host.Permissions.BeginActionAs();
            var customer = await host.CustomerAdmin.Create.InvokeAsync(actor, new CustomerEdit { Name = "Tariq Mehmood", Phone = "03214445566", Cnic = "3520177665541" });
            var seller = await host.PartyLinks.BecomeSupplier.InvokeAsync(actor, new TalroVia.Application.Parties.BecomeSupplierRequest(customer.Result.Uid));
            await host.Procurement.OpeningBalance.InvokeAsync(actor, new TalroVia.Application.Procurement.SupplierOpeningBalance(
                seller.Result.SupplierUid, Money.FromDecimal(18500m, host.BaseCurrency), ShopOwes: true, host.Clock.Effective.AddDays(-1)));

            var customers = (CustomersViewModel)page.DataContext!;
            customers.BeginEdit(customer.Result.Uid);
            await StartTests.Until(() => Shown<Parties.CustomerSellerCard>(page).SelectMany(Shown<Avalonia.Controls.TextBlock>)
                .Any(text => text.Text == "You owe them: Rs. 18,500.00"), () => "no card showing: " + customers.Seller?.OwedText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Typing_only_under_more_details_asks_before_leaving()
    {
        var (page, _, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            customers.BeginCreate();
            customers.RevealMoreDetails();
            Shown<Avalonia.Controls.TextBox>(page).Single(box => Avalonia.Automation.AutomationProperties.GetName(box) == "City").Text = "Multan";
            bool left = false;
            customers.AskToLeave(() => left = true);
            Assert.True(customers.LeaveQuestion.IsOpen && !left);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_drawers_reveal_link_reads_the_reveals_own_words()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            ((CustomersViewModel)page.DataContext!).BeginCreate();
            string reveal = host.InterfaceLanguages.Text(CustomersStringKeys.RevealPersonalData);
            Assert.Contains(reveal, Shown<Avalonia.Controls.Button>(page).Select(link => link.Content as string));
        }
        finally
        {
            close();
        }
    }
}
