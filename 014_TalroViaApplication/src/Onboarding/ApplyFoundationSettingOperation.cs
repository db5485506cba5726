using System;
using System.Collections.Frozen;
using System.Threading;
using System.Threading.Tasks;

using TalroVia.Application.Network;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Onboarding;

/// <summary>One foundation value to apply at business scope.</summary>
/// <param name="AfterOnboarding">When <c>true</c>, the two currency values are exempt
/// from the onboarding-complete refusal. Other foundation values still refuse.</param>
public readonly record struct FoundationSettingChange(
    string DefinitionId,
    SettingValue Value,
    bool AfterOnboarding = false);

public readonly record struct FoundationSettingOutcome(FoundationSettingVerdict Verdict);

/// <summary>The result of applying a foundation value.</summary>
public enum FoundationSettingVerdict
{
    Applied,
    NotAFoundationSetting,
    WrongKind,
    /// <summary>Not the coordinator, for a coordinator-owned setting.</summary>
    NotCoordinator,
    /// <summary>Onboarding is already complete.</summary>
    OnboardingComplete,
    /// <summary>Business history already exists.</summary>
    HistoryExists,
    /// <summary>The currency value is not a valid one.</summary>
    CurrencyUnsupported,
    /// <summary>The stored value already equals what was asked — not an event.</summary>
    NoChange,
}

/// <summary>
/// Applies one of the four foundation values — currency, minor units, day boundary,
/// financial year.
///
/// <para>The refusals are the same for all four once onboarding is complete or
/// history exists. <see cref="FoundationSettingChange.AfterOnboarding"/> exempts only
/// the two currency values from the onboarding-complete refusal.</para>
///
/// <para>A client branch may not change a coordinator-owned setting.</para>
/// </summary>
public sealed class ApplyFoundationSettingOperation :
    GuardedOperation<FoundationSettingChange, FoundationSettingOutcome>
{
    private static readonly FrozenSet<string> Foundation = new[]
    {
        SettingsCatalog.BusinessCurrency.Id,
        SettingsCatalog.BusinessCurrencyMinorUnits.Id,
        SettingsCatalog.BusinessDayBoundaryMinutes.Id,
        SettingsCatalog.FinancialYearStartMonth.Id,
    }.ToFrozenSet(StringComparer.Ordinal);

    private readonly SettingsService _settings;
    private readonly IOnboardingStateStore _state;
    private readonly IBusinessHistoryProbe _history;
    private readonly BranchRoleSource? _branchRole;

    public ApplyFoundationSettingOperation(
        SettingsService settings,
        IOnboardingStateStore state,
        IBusinessHistoryProbe history,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, null)
    {
        _branchRole = branchRole;
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(history);
        _settings = settings;
        _state = state;
        _history = history;
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;
    protected override OriginationClass Originates => OriginationClass.Any;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    protected override async Task<FoundationSettingOutcome> ExecuteAsync(
        UserActor actor,
        FoundationSettingChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (!Foundation.Contains(request.DefinitionId)
            || SettingsCatalog.Find(request.DefinitionId) is not { } definition)
            return new FoundationSettingOutcome(FoundationSettingVerdict.NotAFoundationSetting);

        if (!definition.Accepts(request.Value))
            return new FoundationSettingOutcome(FoundationSettingVerdict.WrongKind);

        // Coordinator before onboarding and before history — a branch is the
        // wrong party to be editing a coordinator-owned setting at all,
        // regardless of state.
        if (definition.IsCoordinatorOwned && _branchRole is not null
            && await _branchRole(cancellationToken).ConfigureAwait(false) is BranchRole.Client)
        {
            await AuditAsync(actor, AuditAction.OperationRefusedNotCoordinator,
                AuditEntityType.Setting, entityUid: null,
                AuditValue.Absent, AuditValue.FromText(definition.Id), cancellationToken)
                .ConfigureAwait(false);
            return new FoundationSettingOutcome(FoundationSettingVerdict.NotCoordinator);
        }

        // The two currency values may be re-applied after onboarding when the
        // request asks for it; every other value is still refused.
        var afterOnboardingCurrencyExempt = request.AfterOnboarding
            && (definition.Id == SettingsCatalog.BusinessCurrency.Id
                || definition.Id == SettingsCatalog.BusinessCurrencyMinorUnits.Id);

        if (_state.Read() is { IsComplete: true } && !afterOnboardingCurrencyExempt)
            return new FoundationSettingOutcome(FoundationSettingVerdict.OnboardingComplete);

        if (_history.HasFinalisedDocument())
            return new FoundationSettingOutcome(FoundationSettingVerdict.HistoryExists);

        if (definition.Id == SettingsCatalog.BusinessCurrency.Id
            || definition.Id == SettingsCatalog.BusinessCurrencyMinorUnits.Id)
        {
            if (!definition.IsValid(request.Value))
                return new FoundationSettingOutcome(FoundationSettingVerdict.CurrencyUnsupported);
        }

        var key = new SettingKey(definition.Id, SettingScope.Business, Guid.Empty);
        var previous = _settings.StoredAt(key);

        if (previous == request.Value)
            return new FoundationSettingOutcome(FoundationSettingVerdict.NoChange);

        _settings.Apply(new StoredSetting(definition.Id, SettingScope.Business,
            Guid.Empty, request.Value));

        await AuditAsync(actor, AuditAction.SettingChanged,
            AuditEntityType.Setting, entityUid: null,
            previous is { } was ? was.ToAuditValue() : AuditValue.Absent,
            request.Value.ToAuditValue(), cancellationToken).ConfigureAwait(false);

        _settings.Announce(
            definition,
            SettingScope.Business,
            Guid.Empty,
            false);

        return new FoundationSettingOutcome(FoundationSettingVerdict.Applied);
    }
}
