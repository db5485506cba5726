/*
 * Four guarded read operations build attendance views for the staff-pay area. Each one first asks
 * StaffPayChecks.IsClientAsync about the branch role and answers NotCoordinator with no payload
 * when that check holds. Otherwise it reads people and their per-day facts through
 * AttendanceReader over the shared StaffPayServices and shapes them into a view. The day board
 * reads one day for everyone and adds lateness and the registrar of the latest mark. The register
 * reads a calendar month and adds overlapping holidays, the day detail opens one person's day with
 * its merged change history, and the missing-exits book scans a range. All four declare the same
 * permission, lock blocking and refused-audit entity type.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.StaffPay;

/// <summary>The day board — the cashier's ground truth: today's facts
/// next to every active salaried person, plus how many still carry an open
/// entry from an earlier day and how many are not marked at all. Read-first: a
/// day with nobody marked still answers with the complete list.</summary>
[EditionFeature(Feature.StaffServices)]
public sealed class ViewAttendanceTodayOperation
    : GuardedOperation<AttendanceTodayRequest, StaffPayView<AttendanceToday>>
{
    /// <summary>
    /// Shared access to today's date, attendance marks and punches, users, holidays and coverage;
    /// every part of the read goes through it.
    /// </summary>
    private readonly StaffPayServices services;
    /// <summary>
    /// Optional; handed unchanged to StaffPayChecks.IsClientAsync, which decides whether the read
    /// is refused.
    /// </summary>
    private readonly BranchRoleSource? branchRole;

    public ViewAttendanceTodayOperation(
        StaffPayServices services,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        // A missing services object fails here at construction rather than on the first read.
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.branchRole = branchRole;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.AttendanceMark;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    /// <inheritdoc />
    protected override async Task<StaffPayView<AttendanceToday>> ExecuteAsync(
        UserActor actor,
        AttendanceTodayRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The role check runs before any data is touched, so a refused caller gets NotCoordinator
        // with a null view and nothing is read.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new StaffPayView<AttendanceToday>(StaffPayReadVerdict.NotCoordinator, null);
        }

        var today = services.Today();
        // A null request day means today, but the real today is still passed to the reader on its
        // own, so a past day is judged against the actual date.
        var day = request.Day ?? today;
        var rows = new List<AttendanceTodayRow>();
        // Reading the range day to day makes Days[0] the requested day for each person, which the
        // loop and the totals rely on.
        var people = new AttendanceReader(services).Read(day, day, today, null);
        // Latest marks for all staff on that day, keyed by person; ToDictionary throws on a
        // repeated StaffUid, so at most one mark per person must come back.
        var markers = services.Attendance
            .LatestMarks(null, day, day)
            .ToDictionary(static mark => mark.StaffUid, static mark => mark.MarkedByUid);
        foreach (var item in people)
        {
            var today_day = item.Days[0];
            // People not in service that day are left out of the rows, and the totals below apply
            // the same filter so the counts match the list.
            if (!today_day.IsInService)
            {
                continue;
            }

            var shiftStart = item.Pattern?.ShiftStart;
            // Minutes late past shift start, only for a Present day with an arrival after it:
            // shift 09:00 is 540, arrival 555 gives 15, and arrival 540 gives null rather than 0.
            var late = shiftStart is { } start
                && today_day.FirstInMinute is { } arrival
                && today_day.Kind is AttendanceDayKind.Present
                && arrival > start.Hour * 60 + start.Minute
                ? arrival - (start.Hour * 60 + start.Minute)
                : (int?)null;

            // The flag after the open-entry one marks the actor's own row. The registrar column
            // prefers the user's display name, falls back to the built name, and is empty when
            // there is no mark or the user is not found.
            rows.Add(new AttendanceTodayRow(
                item.Person.Uid,
                PayInputBuilder.NameOf(item.Person),
                item.Person.JobTitle,
                AttendanceReader.CellOf(today_day),
                shiftStart,
                late,
                today_day.HasOpenEntry,
                item.Person.Uid == actor.UserUid,
                markers.TryGetValue(item.Person.Uid, out var marker)
                    && services.Users.Find(marker) is { } registrar
                        ? registrar.DisplayName.Length > 0 ? registrar.DisplayName : PayInputBuilder.NameOf(registrar)
                        : string.Empty));
        }

        // A person the coverage already ledgers is one the branch knows —
        // exempt from the unmarked count exactly as the wage roll is exempt
        // from the attendance needing it.
        var paid = rows.Count(row => row.Day is { Kind: AttendanceDayKind.NotMarked, FirstInMinute: null }
            && StaffPayChecks.IsPaidByTheHourOn(services, row.StaffUid, day));

        // The unmarked figure subtracts the hour-paid people. For example, 5 NotMarked rows of
        // which 2 have no arrival and are paid by the hour give 3 unmarked and 2 paid.
        return new StaffPayView<AttendanceToday>(
            StaffPayReadVerdict.Read,
            new AttendanceToday(
                day,
                rows,
                AttendanceReader.TotalsOf(people.Where(static p => p.Days[0].IsInService).Select(static p => p.Days[0])),
                rows.Count(static row => row.Day.Kind == AttendanceDayKind.NotMarked) - paid,
                paid));
    }
}

/// <summary>The whole month as the register sheet the accountant takes home —
/// names, codes, day costs and totals — together with the holidays
/// that fall within the month.</summary>
[EditionFeature(Feature.StaffServices)]
public sealed class ViewAttendanceRegisterOperation
    : GuardedOperation<AttendanceRegisterRequest, StaffPayView<AttendanceRegister>>
{
    /// <summary>
    /// The same shared services the other operations use, here read for a whole month.
    /// </summary>
    private readonly StaffPayServices services;
    private readonly BranchRoleSource? branchRole;

    public ViewAttendanceRegisterOperation(
        StaffPayServices services,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        // A missing services object is rejected at construction.
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.branchRole = branchRole;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.AttendanceMark;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    /// <inheritdoc />
    protected override async Task<StaffPayView<AttendanceRegister>> ExecuteAsync(
        UserActor actor,
        AttendanceRegisterRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The refusal comes before the month dates are built, so a client gets NotCoordinator even
        // for an invalid year or month.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new StaffPayView<AttendanceRegister>(StaffPayReadVerdict.NotCoordinator, null);
        }

        // The DateOnly constructor throws for a month outside 1 to 12 or a year out of range.
        // February 2024, for example, spans the 1st to the 29th because DaysInMonth accounts for
        // the leap year.
        var firstDay = new DateOnly(request.Year, request.Month, 1);
        var lastDay = new DateOnly(
            request.Year,
            request.Month,
            DateTime.DaysInMonth(request.Year, request.Month));
        var today = services.Today();

        var rows = new List<AttendancePersonRow>();
        // Unlike the day board, every person the reader returns gets a row, with one cell per day
        // in the month and totals over all those days.
        foreach (var item in new AttendanceReader(services).Read(firstDay, lastDay, today, null))
        {
            rows.Add(new AttendancePersonRow(
                item.Person.Uid,
                PayInputBuilder.NameOf(item.Person),
                item.Person.JobTitle,
                [.. item.Days.Select(AttendanceReader.CellOf)],
                AttendanceReader.TotalsOf(item.Days)));
        }

        // The holidays that overlap the month, with their first and last day.
        var holidays = services.Holidays.List(false)
            .Where(h => h.FirstDay <= lastDay && h.LastDay >= firstDay)
            .Select(static h => new AttendanceHoliday(h.Uid, h.Name, h.FirstDay, h.LastDay))
            .ToList();

        // Today travels with the sheet so the cells can be read against the current date.
        return new StaffPayView<AttendanceRegister>(
            StaffPayReadVerdict.Read,
            new AttendanceRegister(firstDay, lastDay, today, rows, holidays));
    }
}

/// <summary>One person's day opened up — the facts, the computed day, every
/// correction and punch behind it with who made each, and the
/// payslip that already covers it. The read the coordinator lands on before
/// changing a fact.</summary>
[EditionFeature(Feature.StaffServices)]
public sealed class ViewAttendanceDayOperation
    : GuardedOperation<AttendanceDayRequest, StaffPayView<AttendanceDayDetail>>
{
    private readonly StaffPayServices services;
    private readonly BranchRoleSource? branchRole;

    public ViewAttendanceDayOperation(
        StaffPayServices services,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.branchRole = branchRole;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.AttendanceMark;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    /// <inheritdoc />
    protected override async Task<StaffPayView<AttendanceDayDetail>> ExecuteAsync(
        UserActor actor,
        AttendanceDayRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new StaffPayView<AttendanceDayDetail>(StaffPayReadVerdict.NotCoordinator, null);
        }

        var today = services.Today();
        // The reader is filtered to one person and one day; an empty result means that person is
        // unknown to it.
        var item = new AttendanceReader(services)
            .Read(request.Day, request.Day, today, request.StaffUid);
        if (item.Count == 0)
        {
            return new StaffPayView<AttendanceDayDetail>(StaffPayReadVerdict.UnknownPerson, null);
        }

        // Only the first returned item is used, and Days[0] is the requested day.
        var person = item[0];
        var day = person.Days[0];
        // The current punches are paired into in/out slots for display, while the full history
        // comes separately from MarkHistory and PunchHistory.
        var punchLog = services.Attendance.LatestPunches(request.StaffUid, request.Day, request.Day);
        var history = new List<AttendanceChange>();
        // Status changes carry status, note and the after-the-day flag, but no slot or minute.
        history.AddRange(services.Attendance.MarkHistory(request.StaffUid, request.Day).Select(m => new AttendanceChange(
            AttendanceChangeKind.Status,
            m.MadeAt,
            Registrar(m.MarkedByUid),
            m.Status,
            null,
            null,
            m.Note,
            m.AfterTheDay)));
        // A punch of kind In becomes an Entry and any other kind an Exit; punches carry no status
        // and an empty note.
        history.AddRange(services.Attendance.PunchHistory(request.StaffUid, request.Day).Select(p => new AttendanceChange(
            p.Kind == PunchKind.In ? AttendanceChangeKind.Entry : AttendanceChangeKind.Exit,
            p.MadeAt,
            Registrar(p.EnteredByUid),
            null,
            p.Slot,
            p.Minute,
            string.Empty,
            p.AfterTheDay)));
        // OrderBy is stable, so a mark and a punch with the same timestamp keep marks ahead of
        // punches, in the order they were added.
        history = history
            .OrderBy(static change => change.At)
            .ToList();

        // Coverage is read for this single day, so the result is the payslip, if any, that already
        // pays it.
        var payslip = StaffPayChecks.PayslipOf(services.Coverage.PaidDays(request.StaffUid, request.Day, request.Day));

        // The last flag is true only for days strictly before today.
        var detail = new AttendanceDayDetail(
            request.StaffUid,
            PayInputBuilder.NameOf(person.Person),
            AttendanceReader.CellOf(day),
            day.Note,
            [.. AttendanceTimes.PairsOf(punchLog).Select(static p => new AttendancePairView(p.slot, p.inMinute, p.outMinute))],
            history,
            payslip,
            request.Day < today);

        return new StaffPayView<AttendanceDayDetail>(StaffPayReadVerdict.Read, detail);
    }

    /// <summary>
    /// Resolves a user to a built name, or an empty string when the user is not found; unlike the
    /// day board it does not use DisplayName.
    /// </summary>
    private string Registrar(Guid uid)
        => services.Users.Find(uid) is { } user ? PayInputBuilder.NameOf(user) : string.Empty;
}

/// <summary>The exceptions book — every day in the range on which an arrival
/// stands with no departure written, ordered by day and then by
/// name.</summary>
[EditionFeature(Feature.StaffServices)]
public sealed class ViewMissingExitsOperation
    : GuardedOperation<MissingExitsRequest, StaffPayView<MissingExits>>
{
    private readonly StaffPayServices services;
    private readonly BranchRoleSource? branchRole;

    public ViewMissingExitsOperation(
        StaffPayServices services,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.branchRole = branchRole;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.AttendanceMark;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Attendance;

    /// <inheritdoc />
    protected override async Task<StaffPayView<MissingExits>> ExecuteAsync(
        UserActor actor,
        MissingExitsRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new StaffPayView<MissingExits>(StaffPayReadVerdict.NotCoordinator, null);
        }

        var rows = new List<MissingExitRow>();
        // An inverted range skips reading and answers Read with an empty list, still echoing the
        // requested From and To.
        if (request.To >= request.From)
        {
            foreach (var item in new AttendanceReader(services)
                         .Read(request.From, request.To, services.Today(), null))
            {
                // Days whose entry stayed open past midnight are expected to carry an arrival. FirstInMinute is
                // dereferenced with the null-forgiving operator and would throw if it were
                // missing.
                rows.AddRange(item.Days
                    .Where(static d => d.Fact.ExitMissing)
                    .Select(d => new MissingExitRow(
                        item.Person.Uid,
                        PayInputBuilder.NameOf(item.Person),
                        d.Fact.Day,
                        d.FirstInMinute!.Value)));
            }
        }

        // Rows are added person by person, so this sort interleaves them by day and then by name,
        // case-insensitively under the current culture.
        rows.Sort(static (a, b) => a.Day != b.Day
            ? a.Day.CompareTo(b.Day)
            : StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name));

        return new StaffPayView<MissingExits>(
            StaffPayReadVerdict.Read,
            new MissingExits(request.From, request.To, rows));
    }
}
