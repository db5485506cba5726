/*
 * Builds the commission overview screen for a date range: one row per person who is marked as a
 * salesperson or has ledger figures in the range, plus totals. Per-person figures come from the
 * reader as scaled integer amounts keyed by staff id. They are joined against every user in the
 * store and turned into Money in the configured currency. Today's date is taken once per call, and
 * isOnPay is asked for each row. Rows are sorted by name and then summed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales.SalespersonCommission;

namespace TalroVia.Application.SalespersonCommission;

[EditionFeature(Feature.SalespersonCommission)]
public sealed class ViewCommissionOperation : PayReadOperation<CommissionOverviewRequest, CommissionOverview>
{
    private readonly ICommissionOverviewReader reader;
    private readonly IUserStore users;
    private readonly Func<Guid, bool> isOnPay;
    private readonly Func<DateOnly> today;
    private readonly Currency currency;

    public ViewCommissionOperation(
        ICommissionOverviewReader reader,
        IUserStore users,
        Func<Guid, bool> isOnPay,
        Func<DateOnly> today,
        Currency currency,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(isOnPay);
        ArgumentNullException.ThrowIfNull(today);

        this.reader = reader;
        this.users = users;
        this.isOnPay = isOnPay;
        this.today = today;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.PayView;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override string SensitiveReason => "commission";

    protected override Task<PayView<CommissionOverview>> ReadAsync(UserActor actor, CommissionOverviewRequest request, CancellationToken cancellationToken)
    {
        // As in the entries view, a reversed range is swapped.
        DateOnly from = request.From <= request.To ? request.From : request.To;
        DateOnly to = request.From <= request.To ? request.To : request.From;
        // Taken once so every row compares end dates against the same day, and also passed to the
        // reader.
        DateOnly now = today();

        Money zero = Money.Zero(currency);
        // ToDictionary throws if the reader returns the same StaffUid twice, so the reader must
        // give at most one figure set per person.
        var figures = reader.Figures(from, to, now).ToDictionary(each => each.StaffUid);

        var rows = new List<CommissionPersonRow>();
        foreach (var person in users.List())
        {
            // A person comes on this screen only if the list says they join in, or the
            // ledger holds something for them.
            bool hasSomething = figures.TryGetValue(person.Uid, out CommissionStaffFigures? f);
            // A former salesperson with figures is still shown, and a salesperson with no figures
            // is shown with every amount at zero.
            if (!person.IsSalesperson && !hasSomething)
            {
                continue;
            }

            // Still shown, but gone or with their service ended before today.
            bool departed = person.Status == Domain.Security.UserStatus.Departed
                || (person.EndsOn is int endsOn && endsOn < now.DayNumber);

            rows.Add(new CommissionPersonRow(
                person.Uid,
                SalespersonNames.Of(person),

                IsSalesperson: person.IsSalesperson,
                OnPay: isOnPay(person.Uid),
                HasLeft: departed,

                Earned: Money.FromScaledUnits(f?.EarnedE4 ?? 0, currency),
                GivenBack: Money.FromScaledUnits(f?.ReturnedE4 ?? 0, currency),
                Settled: Money.FromScaledUnits(f?.SettledE4 ?? 0, currency),
                PayslipNumbers: f?.PayslipNumbers ?? [],

                Waiting: Money.FromScaledUnits(f?.WaitingE4 ?? 0, currency),
                WaitingCount: f?.WaitingCount ?? 0,

                Held: Money.FromScaledUnits(f?.HeldE4 ?? 0, currency),
                HeldUntil: f?.HeldUntil,

                Payable: Money.FromScaledUnits(f?.PayableE4 ?? 0, currency),
                NotRecovered: Money.FromScaledUnits(f?.NotRecoveredE4 ?? 0, currency),

                LeftOn: f?.LeftOn));
        }

        // In the name they are addressed by.
        IReadOnlyList<CommissionPersonRow> people =
            [.. rows.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(row => row.StaffUid)];

        // Only these four amounts are totalled, and only over the shown rows, so figures for a
        // staff id missing from users.List() never reach the totals.
        Money earned = zero;
        Money givenBack = zero;
        Money settled = zero;
        Money waiting = zero;
        foreach (CommissionPersonRow row in people)
        {
            earned += row.Earned;
            givenBack += row.GivenBack;
            settled += row.Settled;
            waiting += row.Waiting;
        }

        return Task.FromResult(new PayView<CommissionOverview>(
            PayReadVerdict.Read,
            new CommissionOverview(from, to, people, earned, givenBack, settled, waiting)));
    }
}
