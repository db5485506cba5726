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
}
