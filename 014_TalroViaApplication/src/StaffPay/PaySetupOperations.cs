using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Domain.Security;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Records a staff member's pay basis.
/// </summary>
[EditionFeature(Feature.PayPeriodPayroll)]
public sealed class SetPayBasisOperation
    : GuardedOperation<SetPayBasis, StaffPayOutcome>
{
    private readonly StaffPayServices services;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    /// <summary>
    /// Initialises a new instance of the <see cref="SetPayBasisOperation"/> class.
    /// </summary>
    /// <param name="services">The staff pay services.</param>
    /// <param name="audit">The audit writer.</param>
    /// <param name="currency">The local currency.</param>
    /// <param name="branchUid">The branch unique identifier.</param>
    /// <param name="registerUid">Function to get the register unique identifier.</param>
    /// <param name="branchRole">The branch role source.</param>
    public SetPayBasisOperation(StaffPayServices services, IAuditWriter audit,
        Currency currency, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.audit = audit;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PaySetup;
    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;
    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.PayBasis;

    /// <inheritdoc />
    protected override async Task<StaffPayOutcome> ExecuteAsync(
        UserActor actor, SetPayBasis request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken)
                .ConfigureAwait(false))
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);
        }

        // Amount rules depend on the kind: NotPaid must carry exactly zero, every other kind needs
        // a strictly positive amount in the branch currency. A foreign-currency amount is refused
        // even when its value would otherwise pass.
        if (!Enum.IsDefined(request.Kind)
            || request.Amount.Currency != currency
            || (request.Kind == PayBasisKind.NotPaid
                ? !request.Amount.IsZero
                : request.Amount.ScaledUnits <= 0))
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.InvalidPay);
        }

        var staff = services.Users.Find(request.StaffUid);
        if (staff is null)
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.UnknownPerson);
        }

        // The self-service check runs after the person lookup, so an unknown staff id reports
        // UnknownPerson rather than OwnPay. Only the OwnPay refusal is audited here; the earlier
        // refusals return without an audit entry.
        if (StaffPayOwn.IsRefused(services, actor, request.StaffUid))
        {
            await StaffPayOwn.AuditRefusalAsync(audit, actor,
                    AuditEntityType.PayBasis, branchUid, registerUid(),
                    cancellationToken)
                .ConfigureAwait(false);
            return StaffPayOutcome.Refused(StaffPayVerdict.OwnPay);
        }

        var paidThrough = services.Coverage.PaidThrough(request.StaffUid);
        // A basis may only start after the last paid date. With paid through 2024-03-31, an
        // EffectiveFrom of 2024-03-31 or earlier is refused and 2024-04-01 is accepted. A null
        // PaidThrough means nothing is paid yet, so any date passes.
        if (paidThrough is { } through && request.EffectiveFrom <= through)
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.DatedInsideAPaidRange);
        }

        var result = services.Profiles.AppendBasis(new BasisWrite(
            request.StaffUid, PayInputBuilder.NameOf(staff),
            request.EffectiveFrom, request.Kind, request.Amount,
            actor.UserUid, request.RequestUid));

        // A replayed request returns the uid of the earlier write, reports zero changes and writes
        // no second audit entry, so retrying with the same RequestUid stays idempotent.
        if (result.Step == WriteStep.Replayed)
        {
            return new StaffPayOutcome(StaffPayVerdict.Replayed, result.Uid, 0,
                null, 0);
        }
        // NoChange carries no uid and is not audited, so the audit trail only ever holds accepted
        // changes.
        if (result.Step == WriteStep.NoChange)
        {
            return new StaffPayOutcome(StaffPayVerdict.NoChange, default, 0,
                null, 0);
        }

        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.PayBasisSet,
            EntityType = AuditEntityType.PayBasis,
            EntityUid = result.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            BeforeValue = AuditValue.FromText(Describe(
                request.StaffUid, result.Previous is null ? null
                    : (result.Previous.EffectiveFrom, result.Previous.Kind,
                        result.Previous.Amount))),
            AfterValue = AuditValue.FromText(Describe(
                request.StaffUid, (request.EffectiveFrom, request.Kind,
                    request.Amount))),
        }, cancellationToken).ConfigureAwait(false);

        return new StaffPayOutcome(StaffPayVerdict.Applied, result.Uid, 1,
            null, 0);
    }

    /// <summary>
    /// Amounts are logged as ScaledUnits, not as formatted money, so the audit text does not depend
    /// on culture or rounding.
    /// </summary>
    private static string Describe(Guid staffUid,
        (DateOnly From, PayBasisKind Kind, Money Amount)? basis)
        => basis is null
            ? FormattableString.Invariant(
                $"staff={staffUid:D};kind=none")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"staff={staffUid:D};from={basis.Value.From:yyyy-MM-dd};" +
                $"kind={KindToken(basis.Value.Kind)};" +
                $"amount_e4={basis.Value.Amount.ScaledUnits}");

    /// <summary>
    /// Any kind not listed maps to "not_paid". The earlier Enum.IsDefined check keeps undefined
    /// values from reaching here, so only NotPaid takes this branch.
    /// </summary>
    private static string KindToken(PayBasisKind kind) => kind switch
    {
        PayBasisKind.Daily => "day",
        PayBasisKind.Weekly => "week",
        PayBasisKind.Monthly => "month",
        PayBasisKind.Hourly => "hour",
        _ => "not_paid",
    };
}

/// <summary>
/// Records a staff member's shift profile, appending a new row rather than
/// editing the previous one.
/// </summary>
[EditionFeature(Feature.PayPeriodPayroll)]
public sealed class SetPayProfileOperation
    : GuardedOperation<SetPayProfile, StaffPayOutcome>
{
    private readonly StaffPayServices services;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    /// <summary>
    /// Initialises a new instance of the <see cref="SetPayProfileOperation"/> class.
    /// </summary>
    /// <param name="services">The staff pay services.</param>
    /// <param name="audit">The audit writer.</param>
    /// <param name="currency">The local currency.</param>
    /// <param name="branchUid">The branch unique identifier.</param>
    /// <param name="registerUid">Function to get the register unique identifier.</param>
    /// <param name="branchRole">The branch role source.</param>
    public SetPayProfileOperation(StaffPayServices services, IAuditWriter audit,
        Currency currency, Guid branchUid, Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.audit = audit;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PaySetup;
    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;
    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.PayBasis;

    /// <inheritdoc />
    protected override async Task<StaffPayOutcome> ExecuteAsync(
        UserActor actor, SetPayProfile request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken)
                .ConfigureAwait(false))
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);
        }

        if (!IsConsistent(request))
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.InvalidProfile);
        }

        if (services.Users.Find(request.StaffUid) is null)
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.UnknownPerson);
        }

        if (StaffPayOwn.IsRefused(services, actor, request.StaffUid))
        {
            await StaffPayOwn.AuditRefusalAsync(audit, actor,
                    AuditEntityType.PayBasis, branchUid, registerUid(),
                    cancellationToken)
                .ConfigureAwait(false);
            return StaffPayOutcome.Refused(StaffPayVerdict.OwnPay);
        }

        // Off days are de-duplicated and sorted before storing, so {Fri, Mon, Mon} and {Mon, Fri}
        // are written and compared as the same list, Monday before Friday. Null is kept distinct
        // from an empty list; the audit shows null as "shop".
        IReadOnlyList<DayOfWeek>? offDays = null;
        if (request.WeeklyOffDays is not null)
        {
            var copy = new List<DayOfWeek>();
            copy.AddRange(request.WeeklyOffDays.Distinct().Order());
            offDays = copy.AsReadOnly();
        }

        var result = services.Profiles.AppendProfile(new ProfileWrite(
            request.StaffUid, offDays, request.StandardMinutes,
            request.ShiftStart, request.OvertimeMultiplier,
            request.OvertimeAmountPerHour, request.PaysWeekOffsAndHolidays,
            actor.UserUid, request.RequestUid));

        if (result.Step == WriteStep.Replayed)
        {
            return new StaffPayOutcome(StaffPayVerdict.Replayed, result.Uid, 0,
                null, 0);
        }
        if (result.Step == WriteStep.NoChange)
        {
            return new StaffPayOutcome(StaffPayVerdict.NoChange, default, 0,
                null, 0);
        }

        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.PayProfileSet,
            EntityType = AuditEntityType.PayBasis,
            EntityUid = result.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            BeforeValue = AuditValue.FromText(Describe(request.StaffUid,
                result.Previous)),
            AfterValue = AuditValue.FromText(Describe(request.StaffUid,
                offDays, request.StandardMinutes, request.ShiftStart,
                request.OvertimeMultiplier, request.OvertimeAmountPerHour,
                request.PaysWeekOffsAndHolidays)),
        }, cancellationToken).ConfigureAwait(false);

        return new StaffPayOutcome(StaffPayVerdict.Applied, result.Uid, 1,
            null, 0);
    }

    /// <summary>
    /// Overtime may be given as a multiplier or as a flat hourly amount, but not as both. Either
    /// one may be absent.
    /// </summary>
    private bool IsConsistent(SetPayProfile request)
    {
        if (request.OvertimeMultiplier is not null
            && request.OvertimeAmountPerHour is not null)
        {
            return false;
        }
        // The multiplier must lie in (0, 10] with at most two decimals. 1.5 and 1.25 pass; 1.255
        // fails because 125.5 differs from its truncation 125.
        if (request.OvertimeMultiplier is { } m
            && (m <= 0m || m > 10m
                || m * 100m != decimal.Truncate(m * 100m)))
        {
            return false;
        }
        if (request.OvertimeAmountPerHour is { } a
            && (a.Currency != currency || a.ScaledUnits <= 0))
        {
            return false;
        }
        // StandardMinutes must fit within one day, 1 to 1440, when it is given.
        if (request.StandardMinutes is { } standard
            && (standard < 1 || standard > 1440))
        {
            return false;
        }
        // At most six distinct off days are allowed, so every profile keeps at least one working
        // day. Duplicates are not counted against the limit.
        return request.WeeklyOffDays is null
            || request.WeeklyOffDays.Distinct().Count() <= 6;
    }

    private static string Describe(Guid staffUid, PayProfileRecord? profile)
        => profile is null
            ? FormattableString.Invariant($"staff={staffUid:D};profile=none")
            : Describe(staffUid, profile.WeeklyOffDays,
                profile.StandardMinutes, profile.ShiftStart,
                profile.OvertimeMultiplier, profile.OvertimeAmountPerHour,
                profile.PaysWeekOffsAndHolidays);

    private static string Describe(Guid staffUid,
        IReadOnlyList<DayOfWeek>? off, int? standardMinutes,
        TimeOnly? shiftStart, decimal? multiplier,
        Money? perHour, bool? paysOffDays)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"staff={staffUid:D};off={(off is null
                ? "shop"
                : TalroVia.Application.Settings.StaffPayRuleTokens.FormatWeekdays(off))};" +
            $"standard={standardMinutes?.ToString(System.Globalization
                .CultureInfo.InvariantCulture) ?? "shop"};" +
            $"start={(shiftStart is { } start
                ? StaffPayChecks.Hm(start.Hour * 60 + start.Minute)
                : "none")};" +
            $"ot_x={multiplier?.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture) ?? "none"};" +
            $"ot_hr_e4={perHour?.ScaledUnits.ToString(
                System.Globalization.CultureInfo.InvariantCulture) ?? "none"};" +
            $"pays_off={(paysOffDays is null ? "by_basis"
                : paysOffDays.Value ? "yes" : "no")}");
}

/// <summary>
/// Writes pay rules as one business record.
/// </summary>
[EditionFeature(Feature.PayPeriodPayroll)]
public sealed class SetPayRulesOperation
    : GuardedOperation<PayRuleValues, StaffPayOutcome>
{
    private readonly TalroVia.Application.Settings.SettingsService settings;
    private readonly IPayRulesStore store;
    private readonly IPayRulesSource source;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;
    private readonly BranchRoleSource? branchRole;

    /// <summary>
    /// Initialises a new instance of the <see cref="SetPayRulesOperation"/> class.
    /// </summary>
    /// <param name="settings">The settings service.</param>
    /// <param name="store">The pay rules store for persistence.</param>
    /// <param name="source">The pay rules source for reading.</param>
    /// <param name="audit">The audit writer.</param>
    /// <param name="branchUid">The branch unique identifier.</param>
    /// <param name="registerUid">Function to get the register unique identifier.</param>
    /// <param name="branchRole">The branch role source.</param>
    public SetPayRulesOperation(TalroVia.Application.Settings.SettingsService settings,
        IPayRulesStore store, IPayRulesSource source, IAuditWriter audit,
        Guid branchUid, Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(source);
        this.settings = settings;
        this.store = store;
        this.source = source;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.branchRole = branchRole;
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PaySetup;
    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.None;
    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.PaySettings;

    /// <inheritdoc />
    protected override async Task<StaffPayOutcome> ExecuteAsync(
        UserActor actor, PayRuleValues request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // WeeklyHolidays is required for rules; unlike the profile off days, null is not accepted
        // here.
        ArgumentNullException.ThrowIfNull(request.WeeklyHolidays);

        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken)
                .ConfigureAwait(false))
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.NotCoordinator);
        }

        var weekly = new List<DayOfWeek>();
        weekly.AddRange(request.WeeklyHolidays.Distinct().Order());
        IReadOnlyList<DayOfWeek> weeklyView = weekly.AsReadOnly();
        // HalfDayMinutes must be at least 1 and no greater than StandardDayMinutes. For example,
        // 480 with 240 passes, but 480 with 481 is refused. The weekly limit counts distinct days,
        // as in the profile check.
        if (weeklyView.Count > 6 || !Enum.IsDefined(request.Split)
            || !Enum.IsDefined(request.HolidayWork)
            || request.StandardDayMinutes is < 1 or > 1440
            || request.HalfDayMinutes < 1
            || request.HalfDayMinutes > request.StandardDayMinutes)
        {
            return StaffPayOutcome.Refused(StaffPayVerdict.InvalidRules);
        }

        var current = source.Current;
        // The candidate carries the sorted, de-duplicated weekday list, so the equality check and
        // the stored record match the audit text.
        var candidate = request with { WeeklyHolidays = weeklyView };
        // Comparing with the current rules first skips the save, the audit entry and the five
        // announcements when nothing differs. The weekday comparison depends on order, which is
        // why the list is sorted above.
        if (current.Split == candidate.Split
            && current.WeeklyHolidays.SequenceEqual(weeklyView)
            && current.StandardMinutes == candidate.StandardDayMinutes
            && current.HalfDayThresholdMinutes == candidate.HalfDayMinutes
            && current.HolidayWork == candidate.HolidayWork)
        {
            return new StaffPayOutcome(StaffPayVerdict.NoChange, default, 0,
                null, 0);
        }

        // Each record the store returns is adopted into the settings service before the audit and
        // the announcements. This way any listener reacting to an announcement reads the new
        // values.
        foreach (var stored in store.Save(candidate))
        {
            settings.AdoptStored(stored);
        }

        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.PaySettingsChanged,
            EntityType = AuditEntityType.PaySettings,
            EntityUid = null,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid(),
            BeforeValue = AuditValue.FromText(Describe(
                current.WeeklyHolidays, current.Split, current.StandardMinutes,
                current.HalfDayThresholdMinutes, current.HolidayWork)),
            AfterValue = AuditValue.FromText(Describe(weeklyView,
                candidate.Split, candidate.StandardDayMinutes,
                candidate.HalfDayMinutes, candidate.HolidayWork)),
        }, cancellationToken).ConfigureAwait(false);

        // One announcement goes out per rule setting, each at business scope with an empty scope
        // id. This matches the count of 5 reported in the outcome.
        settings.Announce(
            TalroVia.Application.Settings.SettingsCatalog.StaffPayWeeklyHoliday,
            TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            wasReset: false);
        settings.Announce(
            TalroVia.Application.Settings.SettingsCatalog.StaffPayMonthSplit,
            TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            wasReset: false);
        settings.Announce(
            TalroVia.Application.Settings.SettingsCatalog.StaffPayStandardDayMinutes,
            TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            wasReset: false);
        settings.Announce(
            TalroVia.Application.Settings.SettingsCatalog.StaffPayHalfDayMinutes,
            TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            wasReset: false);
        settings.Announce(
            TalroVia.Application.Settings.SettingsCatalog.StaffPayHolidayWork,
            TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            wasReset: false);

        // The count 5 is the number of rule settings announced above, not the number of records
        // the store returned.
        return new StaffPayOutcome(StaffPayVerdict.Applied, default, 5,
            null, 0);
    }

    /// <summary>
    /// Keys come from the settings catalog ids, so the before and after text in the audit can be
    /// compared field by field with the settings themselves.
    /// </summary>
    private static string Describe(IReadOnlyList<DayOfWeek> weekly,
        MonthSplitMode split, int standard, int half, HolidayWorkPay work)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{TalroVia.Application.Settings.SettingsCatalog.StaffPayWeeklyHoliday.Id}="
            + $"{TalroVia.Application.Settings.StaffPayRuleTokens.FormatWeekdays(weekly)};"
            + $"{TalroVia.Application.Settings.SettingsCatalog.StaffPayMonthSplit.Id}="
            + $"{StaffPayRuleMap.TokenOf(split)};"
            + $"{TalroVia.Application.Settings.SettingsCatalog.StaffPayStandardDayMinutes.Id}="
            + $"{standard};"
            + $"{TalroVia.Application.Settings.SettingsCatalog.StaffPayHalfDayMinutes.Id}="
            + $"{half};"
            + $"{TalroVia.Application.Settings.SettingsCatalog.StaffPayHolidayWork.Id}="
            + $"{StaffPayRuleMap.TokenOf(work)}");
}
