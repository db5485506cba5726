using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The guarded seams <see cref="CustomerStatementViewModel"/> reads and audits through:
/// the same production seams <c>CustomerSalesViewModel</c> and
/// <c>SupplierAccountViewModel</c> build from — current <see cref="UserActor"/>,
/// <c>IKhataService.View</c> / <c>RecordStatementExport</c>, the registry's saved customers
/// and dates, and the restored <see cref="BusinessDayCalendar"/> — plus the two things a
/// statement adds: the clock that stamps a page when it is printed and the
/// shop identity it shows (lines 519, 523). <see cref="Currency"/> is the registered
/// currency the page is totalled in — never a setting built here.
///
/// Customer-domain, like <see cref="CustomerSalesSources"/> and <see cref="ReturnsSources"/>:
/// the statement is live only on the Complete edition. Both audited delegates take the actor
/// explicitly, so both audited seams run as <see cref="ActorResolver.RequireCurrent"/> and
/// never fall back to a default actor.
/// </summary>
[EditionFeature(Feature.Khata)]
public sealed record CustomerStatementSources(
    Func<UserActor> Actor,
    Func<UserActor, KhataQuery, CancellationToken, Task<GuardedOutcome<Khata>>> View,
    Func<UserActor, StatementExportRequest, CancellationToken, Task<GuardedOutcome<bool>>> RecordExport,
    Func<string, IReadOnlyList<StatementCustomer>> FindCustomers,
    Func<Guid, StatementCustomer> Customer,
    Func<Guid, DateOnly?> FirstLineDay,
    Func<BusinessDayCalendar> Calendar,
    Func<DateTimeOffset> Now,
    Func<StatementShop> Shop,
    Currency Currency,
    IStatementOutput Output,
    INotifier Notifier,
    Func<DayOfWeek>? FirstDayOfWeek = null);
