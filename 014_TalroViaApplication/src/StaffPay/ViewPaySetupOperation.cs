using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>The editable face of one person's pay — everything the editor
/// table needs, in the domain's one shape each. Coordinator only, gated on
/// <see cref="Permissions.PayView"/>.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewPaySetupOperation(
    StaffPayServices services,
    Core.Auditing.IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    Security.BranchRoleSource? branchRole = null)
    : GuardedOperation<Guid, StaffPayView<PersonPaySetup>>(
        audit, branchUid, registerUid)
{
    private readonly StaffPayServices services
        = services ?? throw new ArgumentNullException(nameof(services));
    private readonly BranchRoleSource? branchRole = branchRole;

    protected override PermissionKey RequiredPermission => Permissions.PayView;
    /// <summary>
    /// This operation only reads, so it originates nothing.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.PaySettings;

    protected override async Task<StaffPayView<PersonPaySetup>> ExecuteAsync(
        UserActor actor,
        Guid staffUid,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Client branches get NotCoordinator before any person lookup, so they cannot tell a known
        // person from an unknown one.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
            return new StaffPayView<PersonPaySetup>(
                StaffPayReadVerdict.NotCoordinator, null);

        // A person the account doesn't know at all — refused, not a
        // blank editor.
        User? user = services.Users.Find(staffUid);
        if (user is null)
            return new StaffPayView<PersonPaySetup>(
                StaffPayReadVerdict.UnknownPerson, null);

        // The rules and today's date are each read once, so every fallback and the in-force choice
        // use the same values.
        PayRules rules = services.Rules.Current;
        DateOnly today = services.Today();

        // The profile as saved, with nulls resolved against the policy here
        // once so the editor never carries its own copy of the fallback.
        PayProfileRecord? record = services.Profiles.CurrentProfile(staffUid);
        IReadOnlyList<PayBasisRecord> all = services.Profiles.BasisHistory(staffUid);
        // The standing revisions decide which rows still stand.
        List<PayBasisRecord> standing = services.Profiles.StandingBases(staffUid).ToList();

        // The whole history, every revision; whether each one still stands
        // is recomputed from the ledger, never remembered.
        List<PayBasisHistoryRow> history = all
            .Select(r => new PayBasisHistoryRow(
                r.EffectiveFrom,
                r.Revision,
                standing.Any(s => s.Uid == r.Uid),
                r.Kind,
                r.Amount,
                NameOf(r.SetByUid),
                r.SetAt))
            .ToList();

        // Only standing revisions that took effect on or before today count, and the latest such
        // date wins. A row dated tomorrow is still in the history but is not today's basis. With
        // standing rows dated the 1st and the 20th and today the 15th, the row from the 1st is
        // chosen.
        PayBasisRecord? current = standing
            .Where(b => b.EffectiveFrom <= today)
            .OrderBy(b => b.EffectiveFrom)
            .LastOrDefault();

        // A standing basis of kind None reads as no basis at all, the same as when nothing is in
        // force today.
        PayBasis? basis = current is null || current.Kind == PayBasisKind.None
            ? null
            : new PayBasis(current.EffectiveFrom, current.Kind, current.Amount);

        // The saved flag wins even when it is false. Only when it was never set does the default
        // follow the current basis, as the pay does: true for a monthly basis and false otherwise,
        // including when no basis is in force.
        bool paysFreeDays = record?.PaysWeekOffsAndHolidays
            ?? current?.Kind == PayBasisKind.Monthly;

        // Each IsShops or IsDefault flag is true exactly when the saved field is null. This lets
        // the editor tell a value inherited from the shop's rules from one saved for this person,
        // even when the two are equal.
        PayProfileView profile = new(
            WeeklyOffDays: record?.WeeklyOffDays ?? rules.WeeklyHolidays,
            WeeklyOffIsShops: record?.WeeklyOffDays is null,
            StandardMinutes: record?.StandardMinutes ?? rules.StandardMinutes,
            StandardIsShops: record?.StandardMinutes is null,
            ShiftStart: record?.ShiftStart,
            OvertimeMultiplier: record?.OvertimeMultiplier,
            OvertimeAmountPerHour: record?.OvertimeAmountPerHour,
            PaysWeekOffsAndHolidays: paysFreeDays,
            PaysIsDefault: record?.PaysWeekOffsAndHolidays is null);

        return new StaffPayView<PersonPaySetup>(
            StaffPayReadVerdict.Read,
            new PersonPaySetup(
                StaffUid: staffUid,
                Name: PayInputBuilder.NameOf(user),
                JobTitle: user.JobTitle,
                Current: basis!,
                History: history,
                Profile: profile,
                PaidThrough: services.Coverage.PaidThrough(staffUid),
                JoinedOn: user.StartsOn is { } s
                    ? DateOnly.FromDayNumber(s) : null,
                LeftOn: user.EndsOn is { } e
                    ? DateOnly.FromDayNumber(e) : null));
    }

        /// <summary>
        /// A setter who is no longer found shows as an empty name rather than failing the read.
        /// </summary>
        private string NameOf(Guid uid) => services.Users.Find(uid) is { } u
        ? PayInputBuilder.NameOf(u) : string.Empty;
}

/// <summary>The saved profile as one, with the rule's defaults resolved —
/// the same fallback the line producer uses, here so the editor shows
/// the values the engine will actually use.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayProfileView(
    IReadOnlyList<DayOfWeek> WeeklyOffDays,
    bool WeeklyOffIsShops,
    int StandardMinutes,
    bool StandardIsShops,
    TimeOnly? ShiftStart,
    decimal? OvertimeMultiplier,
    Core.Monetary.Money? OvertimeAmountPerHour,
    bool PaysWeekOffsAndHolidays,
    bool PaysIsDefault);

/// <summary>Everything one person's pay editor shows: identity, the current
/// basis, the change history, the saved profile and the frontier.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PersonPaySetup(
    Guid StaffUid,
    string Name,
    string JobTitle,
    // Null when no basis is in force today or the one in force is a freeze.
    PayBasis Current,
    IReadOnlyList<PayBasisHistoryRow> History,
    PayProfileView Profile,
    DateOnly? PaidThrough,
    DateOnly? JoinedOn,
    DateOnly? LeftOn);
