/*
 * Builds a per-person view of attendance facts for a requested date range, and answers
 * NotCoordinator without reading anything when the branch role check reports a client. For each
 * person line that AttendanceReader yields, it computes standard minutes from the service pattern.
 * It lists the paid days from coverage, each flagged when the recorded attendance no longer
 * matches what was paid. It also collects in-service unmarked days whose pay basis is hourly or
 * daily. The overridden properties give the guarded base its permission, lock and audit settings.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayHR)]
public sealed record AttendancePersonFacts(
    Guid StaffUid, int StandardMinutes, TimeOnly? ShiftStart,
    IReadOnlyList<AttendancePaidDay> PaidDays, IReadOnlyList<DateOnly> UnmarkedEarnsNothing);

[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayHR)]
public sealed record AttendanceFacts(IReadOnlyList<AttendancePersonFacts> People);

[EditionFeature(TalroVia.Core.Editions.Feature.StaffPayHR)]
public sealed class ViewAttendanceFactsOperation
    : GuardedOperation<AttendanceFactsRequest, StaffPayView<AttendanceFacts>>
{
    private readonly StaffPayServices _services;
    private readonly BranchRoleSource? _branchRole;

    public ViewAttendanceFactsOperation(
        StaffPayServices services,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        _services = services;
        _branchRole = branchRole;
    }

    protected override PermissionKey RequiredPermission => Permissions.AttendanceMark;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    protected override async Task<StaffPayView<AttendanceFacts>> ExecuteAsync(
        UserActor actor, AttendanceFactsRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (await StaffPayChecks.IsClientAsync(_branchRole, cancellationToken).ConfigureAwait(false))
            return new StaffPayView<AttendanceFacts>(StaffPayReadVerdict.NotCoordinator, null);

        var rules = _services.Rules.Current;
        var reader = new AttendanceReader(_services);
        var today = _services.Today();
        var people = new List<AttendancePersonFacts>();

        foreach (var line in reader.Read(request.From, request.To, today))
        {
            var standard = ServicePattern.Of(line.Person, line.Pattern, rules).StandardMinutes;
            // Each day must appear once per line, because ToDictionary throws on a duplicate key.
            var days = line.Days.ToDictionary(d => d.Fact.Day);

            var paidDays = _services.Coverage.PaidDays(line.Person.Uid, request.From, request.To).Select(p =>
            {
                // Shown is true only when a fact exists for the paid day and differs from the paid
                // snapshot. Both sides have AsPaid nulled first, so record equality compares only
                // the other members.
                var shown = days.TryGetValue(p.Day, out var d)
                    && d.Fact with { AsPaid = null } != p.AsPaid with { AsPaid = null };
                return new AttendancePaidDay(p.Day, p.Payslip.DocumentNumber, shown);
            }).ToList();

            var unmarked = new List<DateOnly>();
            var bases = _services.Profiles.StandingBases(line.Person.Uid);
            foreach (var day in line.Days.Where(d => d.IsInService
                     && d.Kind == AttendanceDayKind.NotMarked).Select(d => d.Fact.Day))
            {
                // Takes the basis with the latest EffectiveFrom not after the day. For example,
                // with bases from day 1 (monthly) and day 20 (hourly), day 15 resolves to monthly
                // and is skipped, while day 25 resolves to hourly and is listed. A day before
                // every basis gives null and is skipped.
                var basis = bases.Where(b => b.EffectiveFrom <= day)
                    .OrderBy(b => b.EffectiveFrom).LastOrDefault()?.Kind;
                if (basis is PayBasisKind.Hourly or PayBasisKind.Daily)
                    unmarked.Add(day);
            }

            people.Add(new AttendancePersonFacts(
                line.Person.Uid, standard, line.Pattern?.ShiftStart, paidDays, unmarked));
        }

        return new StaffPayView<AttendanceFacts>(StaffPayReadVerdict.Read, new AttendanceFacts(people));
    }
}
