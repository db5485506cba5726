using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>The read on the wage rules. The only switch says whether holidays that have been removed are listed too.</summary>
[EditionFeature(Feature.StaffPay)]
public readonly record struct PayRulesRequest(bool IncludeRemovedHolidays = false);

/// <summary>The business's wage rules beside its public holidays, with the latest pay-settings change where one is known.</summary>
/// <param name="Rules">The current wage rules.</param>
/// <param name="Holidays">The public holidays, with removed ones only when the request asks for them.</param>
/// <param name="WeekStartsOn">What a working week begins on.</param>
/// <param name="LastChange">The latest pay-settings change, or nothing where none is known.</param>
[EditionFeature(Feature.StaffPay)]
public sealed record PayRulesAndHolidays(
    PayRuleValues Rules,
    IReadOnlyList<PayHolidayRecord> Holidays,
    DayOfWeek WeekStartsOn = DayOfWeek.Monday,
    PaySettingsChange? LastChange = null);

/// <summary>Reads the business's wage rules and its public holidays under the pay-setup permission. A client terminal gets no payload.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewPayRulesOperation : GuardedOperation<PayRulesRequest, StaffPayView<PayRulesAndHolidays>>
{
    private readonly StaffPayServices services;
    private readonly BranchRoleSource? branchRole;
    /// <summary>
    /// Either source may be unwired: with no branch role source the coordinator answer rests on the
    /// shared check, and with no change source the last change stays empty.
    /// </summary>
    private readonly IPaySettingsChangeSource? changes;

    /// <param name="branchRole">Answers whether this terminal is the coordinator, before the rules are read at all.</param>
    /// <param name="changes">Reads the latest pay-settings change. Unwired, no change is reported.</param>
    public ViewPayRulesOperation(
        StaffPayServices services,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null,
        IPaySettingsChangeSource? changes = null)
        : base(audit, branchUid, registerUid)
    {
        // Services are the one required collaborator; every read goes through them.
        ArgumentNullException.ThrowIfNull(services);
        this.services      = services;
        this.branchRole    = branchRole;
        this.changes       = changes;
    }

    protected override PermissionKey     RequiredPermission => Permissions.PaySetup;
    /// <summary>
    /// Reading the rules originates nothing, so no origination class applies.
    /// </summary>
    protected override OriginationClass  Originates         => OriginationClass.None;
    /// <summary>
    /// The read is refused while the terminal is locked, even for a user who holds the pay-setup
    /// permission.
    /// </summary>
    protected override bool              BlockedWhileLocked => true;
    /// <summary>
    /// A refused read is recorded against settings changes, since these are the pay settings.
    /// </summary>
    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType => TalroVia.Core.Auditing.AuditEntityType.PaySettings;

    protected override async Task<StaffPayView<PayRulesAndHolidays>> ExecuteAsync(
        TalroVia.Application.Security.UserActor actor, PayRulesRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The coordinator check stands before the rules are read: a client terminal reads nothing.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
            return new StaffPayView<PayRulesAndHolidays>(StaffPayReadVerdict.NotCoordinator, null);

        // The rules are read only once the coordinator check has passed, so a client terminal
        // never touches them; the holidays and the latest change are read in the same order after
        // it.
        var rules = services.Rules.Current;

        return new StaffPayView<PayRulesAndHolidays>(StaffPayReadVerdict.Read, new PayRulesAndHolidays(
            new PayRuleValues(rules.WeeklyHolidays, rules.Split, rules.StandardMinutes, rules.HalfDayThresholdMinutes, rules.HolidayWork),
            services.Holidays.List(request.IncludeRemovedHolidays),
            rules.WeekStartsOn,
            changes?.Latest()));
    }
}
