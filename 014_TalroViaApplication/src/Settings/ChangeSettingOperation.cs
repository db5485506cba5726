using System.Collections.Frozen;

using TalroVia.Application.Network;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Settings;

// THE NUMBERS BELOW THE COUNTER.
//
// One operation per governed permission, all of them derived the one way. The
// change walks its doors in a fixed order, and the order is the contract: the
// permission first, so a missing one is refused before anything about the
// request is inspected; the scope; the coordinator; the kind, then the shape, so
// the diagnostic names the actual defect rather than the first one reached;
// "unchanged", which costs nothing and opens nothing; then the trading latch and
// the consequence class.
//
// The permission must not know which doors exist: widening the catalogue
// widens only these four operations, in one place, and
// `Settings*Operation.RequiredPermission` already names the four keys.
//
// `Accepts` runs before `IsValid` so a wrong-kind value is diagnosed as a defect
// rather than as an ordinary rejection. The two refusals the operator can hit,
// rejected value and wrong kind, deserve different answers.
//
// "No change" comes after the refusals that depend on the request and before
// those that do not. A click that changed nothing is refused first when it is
// wrong, so an action that was not allowed never turns out to succeed, and
// answered before the latch when it is right: transcribing the same standard
// number onto an existing business does not move it a minor unit, and that is not
// something the latch should be asked about.

// `ScopeUid` is `Guid.Empty` for the business door and the scope's own key
// otherwise. A `null` value clears what is held at the door, so the setting reads
// its documented default again.
public readonly record struct SettingChange(
    string DefinitionId,
    SettingScope Scope,
    Guid ScopeUid,
    SettingValue? Value,
    bool ConsequenceAccepted = false);

/// <summary>
/// Verdict says whether the change was applied and, if not, which door refused it. Consequence and
/// RestartRequired come from the definition whenever one was found, so callers can warn about
/// impact on a refusal too.
/// </summary>
public readonly record struct SettingChangeOutcome(
    SettingChangeVerdict Verdict,
    ConsequenceClass Consequence,
    bool RestartRequired);

/// <summary>
/// Consulted only for irreversible changes, and only after the operator has confirmed the
/// consequence.
/// </summary>
public interface IBackupVerification
{
    bool HasVerifiedBackup();

    public static IBackupVerification None { get; } = new NoBackupVerification();

    // Nothing can be proven verified until backup and restore ship, so a naked
    // operation refuses every irreversible change rather than inventing an answer.
    // The safe direction.
    private sealed class NoBackupVerification : IBackupVerification
    {
        public bool HasVerifiedBackup() => false;
    }
}

/// <summary>
/// The request arrives here only after GuardedOperation has applied its own gates, which are keyed
/// on RequiredPermission, Originates and BlockedWhileLocked as each subclass declares them.
/// </summary>
public abstract class ChangeSettingOperation : GuardedOperation<SettingChange, SettingChangeOutcome>
{
    private readonly SettingsService settings;
    private readonly IBackupVerification backups;
    private readonly IBusinessHistoryProbe history;
    /// <summary>
    /// Optional: when absent, the coordinator-owned check is skipped and the branch acts as its own
    /// coordinator.
    /// </summary>
    private readonly BranchRoleSource? branchRole;

    protected ChangeSettingOperation(
        SettingsService settings,
        IBackupVerification backups,
        IBusinessHistoryProbe history,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(backups);
        ArgumentNullException.ThrowIfNull(history);

        this.settings = settings;
        this.backups = backups;
        this.history = history;
        this.branchRole = branchRole;
    }

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    // The key this operation governs, surfaced for the composition that wires the
    // administration surface to back `HasPermission` with the durable store.
    internal PermissionKey GovernedPermission => RequiredPermission;

    /// <summary>
    /// Returns a verdict rather than throwing for every refusal it makes itself; only a null actor
    /// throws.
    /// </summary>
    protected override async Task<SettingChangeOutcome> ExecuteAsync(
        UserActor actor,
        SettingChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Looked first and on its own: there is no setting to attribute a refusal
        // to, no scope to validate against and no role to decide about for a key
        // that resolves to nothing.
        SettingDefinition? definition = SettingsCatalog.Find(request.DefinitionId);

        if (definition is null)
        {
            // Consequence is reported as Trivial because there is no definition to take it from.
            return new SettingChangeOutcome(SettingChangeVerdict.UnknownSetting, ConsequenceClass.Trivial, RestartRequired: false);
        }

        // Guards direct calls that bypass SettingsAdministration routing: a tax setting sent to
        // the receipt operation is refused rather than applied under the wrong permission.
        if (definition.Permission != RequiredPermission)
        {
            return Refuse(SettingChangeVerdict.NotGovernedHere, definition);
        }

        // 1. The door. Applied before the value is inspected: which doors are
        //    permitted is the identity of the value.
        if (!definition.PermitsScope(request.Scope))
        {
            return Refuse(SettingChangeVerdict.ScopeNotPermitted, definition);
        }

        // The agreement between the door and the key it labels: a narrower door
        // keyed by the nil guid reaches nothing, and a business door keyed by
        // anything but the nil guid names no business.
        if ((request.Scope == SettingScope.Business) != (request.ScopeUid == Guid.Empty))
        {
            // Example: Business with a non-empty guid, or Register with Guid.Empty, both end here
            // with the same verdict as a forbidden door.
            return Refuse(SettingChangeVerdict.ScopeNotPermitted, definition);
        }

        // A client branch refuses coordinator-owned settings; only the coordinator
        // changes them.
        if (definition.IsCoordinatorOwned && branchRole is not null
            && await branchRole(cancellationToken).ConfigureAwait(false) == BranchRole.Client)
        {
            // This is the only refusal the operation audits itself, so a client branch's attempt
            // on coordinator-owned state leaves a record. The setting id goes in the new-value
            // slot because there is no scoped entity to name.
            await AuditAsync(
                actor,
                AuditAction.OperationRefused,
                AuditEntityType.Setting,
                entityUid: null,
                AuditValue.Absent,
                AuditValue.FromText(definition.Id),
                cancellationToken).ConfigureAwait(false);

            return Refuse(SettingChangeVerdict.NotCoordinator, definition);
        }

        // A null value is a reset and has no kind or range to check, so it passes straight on.
        if (request.Value is { } asked)
        {
            if (!definition.Accepts(asked))
            {
                return Refuse(SettingChangeVerdict.WrongKind, definition);
            }

            if (!definition.IsValid(asked))
            {
                return Refuse(SettingChangeVerdict.ValueRejected, definition);
            }
        }

        var key = new SettingKey(definition.Id, request.Scope, request.ScopeUid);
        // Reads only what is held at this exact door; a value inherited from a wider scope does
        // not count, so a reset at a narrower door that holds nothing is a no change.
        SettingValue? stored = settings.StoredAt(key);

        // 2. The click that changes nothing, and the reset of a value that is not
        //    held. Answered before the latch and the consequence door, for the
        //    reason given above.
        if (stored == request.Value)
        {
            // Not audited and not announced, because nothing was written.
            return new SettingChangeOutcome(SettingChangeVerdict.NoChange, definition.Consequence, definition.RestartRequired);
        }

        // 3. The latch. Refused, not confirmable: this door answers with a no
        //    rather than asking a question.
        if (LockedOnceTrading.Contains(definition.Id) && history.HasFinalisedDocument())
        {
            return Refuse(SettingChangeVerdict.LockedByHistory, definition);
        }

        // 4. Confirmation, then backup verification. In that order, so the less
        //    demanding answer is asked first; a setting that demands backup could
        //    not otherwise arrive here unacknowledged.
        if (definition.Consequence >= ConsequenceClass.Notable && !request.ConsequenceAccepted)
        {
            return Refuse(SettingChangeVerdict.ConfirmationRequired, definition);
        }

        if (definition.Consequence == ConsequenceClass.Irreversible && !backups.HasVerifiedBackup())
        {
            return Refuse(SettingChangeVerdict.BackupRequired, definition);
        }

        // Both snapshots are taken before the write so the audit shows the value that was
        // replaced. A reset records Absent as its new value.
        AuditValue oldValue = stored is { } held ? held.ToAuditValue() : AuditValue.Absent;
        AuditValue newValue = request.Value is { } applied ? applied.ToAuditValue() : AuditValue.Absent;

        if (request.Value is { } write)
        {
            settings.Apply(new StoredSetting(definition.Id, request.Scope, request.ScopeUid, write));
        }
        else
        {
            // Reset removes the entry at this door only; wider scopes are left as they are.
            settings.Reset(key);
        }

        // The business door is audited with no entity id, because its key is always Guid.Empty.
        await AuditAsync(
            actor,
            AuditAction.SettingChanged,
            AuditEntityType.Setting,
            entityUid: request.Scope == SettingScope.Business ? null : request.ScopeUid,
            oldValue,
            newValue,
            cancellationToken).ConfigureAwait(false);

        // Announced only after the audit has been written, so listeners never act on a change with
        // no record. If the audit throws, the write has already happened but nothing is announced.
        settings.Announce(definition, request.Scope, request.ScopeUid, wasReset: request.Value is null);

        return new SettingChangeOutcome(SettingChangeVerdict.Applied, definition.Consequence, definition.RestartRequired);
    }

    /// <summary>
    /// Refusals made here are not audited; the caller sees only the verdict.
    /// </summary>
    private static SettingChangeOutcome Refuse(SettingChangeVerdict verdict, SettingDefinition definition)
        => new(verdict, definition.Consequence, definition.RestartRequired);

    // The currency and its minor units are frozen once a finalised document
    // exists: changing them could leave balances converted under one scale and
    // displayed under another.
    private static readonly FrozenSet<string> LockedOnceTrading = FrozenSet.ToFrozenSet(
        [SettingsCatalog.BusinessCurrency.Id, SettingsCatalog.BusinessCurrencyMinorUnits.Id],
        StringComparer.Ordinal);
}

/// <summary>
/// The general settings, behind <c>settings.manage</c>.
/// </summary>
public sealed class ChangeGeneralSettingOperation : ChangeSettingOperation
{
    public ChangeGeneralSettingOperation(
        SettingsService settings,
        IBackupVerification backups,
        IBusinessHistoryProbe history,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(settings, backups, history, audit, branchUid, registerUid, branchRole)
    {
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsManage;

    // Any origination may open this door, so that a management client's display is
    // governed rather than laissez-faire.
    protected override OriginationClass Originates => OriginationClass.Any;

    protected override bool BlockedWhileLocked => true;
}

/// <summary>
/// The tax settings, behind <c>settings.tax</c>.
/// </summary>
public sealed class ChangeTaxSettingOperation : ChangeSettingOperation
{
    public ChangeTaxSettingOperation(
        SettingsService settings,
        IBackupVerification backups,
        IBusinessHistoryProbe history,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(settings, backups, history, audit, branchUid, registerUid, branchRole)
    {
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsTax;

    protected override OriginationClass Originates => OriginationClass.Any;

    protected override bool BlockedWhileLocked => true;
}

/// <summary>
/// The receipt settings, behind <c>settings.receipt</c>.
/// </summary>
public sealed class ChangeReceiptSettingOperation : ChangeSettingOperation
{
    /// <summary>
    /// Built from its text name rather than from Permissions, unlike the other three operations;
    /// the coverage check in SettingsAdministration still catches any mismatch with the catalogue.
    /// </summary>
    protected override PermissionKey RequiredPermission { get; } = PermissionKey.For("settings.receipt");

    public ChangeReceiptSettingOperation(
        SettingsService settings,
        IBackupVerification backups,
        IBusinessHistoryProbe history,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(settings, backups, history, audit, branchUid, registerUid, branchRole)
    {
    }

    protected override OriginationClass Originates => OriginationClass.Any;

    protected override bool BlockedWhileLocked => true;
}

/// <summary>
/// The hardware settings, behind <c>settings.hardware</c>: the printers this
/// register prints to and the drawer it opens.
/// </summary>
public sealed class ChangeHardwareSettingOperation : ChangeSettingOperation
{
    public ChangeHardwareSettingOperation(
        SettingsService settings,
        IBackupVerification backups,
        IBusinessHistoryProbe history,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(settings, backups, history, audit, branchUid, registerUid, branchRole)
    {
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsHardware;

    protected override OriginationClass Originates => OriginationClass.Any;

    protected override bool BlockedWhileLocked => true;
}

/// <summary>
/// The four setting operations, supplied together by the application root.
/// </summary>
/// <remarks>
/// Composition supplies <see cref="IBusinessHistoryProbe"/> and
/// <see cref="IAuditWriter"/>: the latch answers from finalised documents, and
/// the settings change is audited with the supplied writer. All four operations
/// share the same collaborators.
/// </remarks>
public sealed class SettingsAdministration
{
    /// <summary>
    /// Keyed by each operation's governed permission. ToFrozenDictionary throws if two operations
    /// declare the same key.
    /// </summary>
    private readonly FrozenDictionary<PermissionKey, ChangeSettingOperation> byPermission;

    public SettingsAdministration(
        SettingsService settings,
        IBackupVerification backups,
        IBusinessHistoryProbe history,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        // All four operations share the same service, backup check, history probe, audit writer
        // and branch identity, so a change reads the same state whichever operation it is routed
        // through.
        General = new ChangeGeneralSettingOperation(settings, backups, history, audit, branchUid, registerUid, branchRole);
        Tax = new ChangeTaxSettingOperation(settings, backups, history, audit, branchUid, registerUid, branchRole);
        Receipt = new ChangeReceiptSettingOperation(settings, backups, history, audit, branchUid, registerUid, branchRole);
        Hardware = new ChangeHardwareSettingOperation(settings, backups, history, audit, branchUid, registerUid, branchRole);

        ChangeSettingOperation[] operations = [General, Tax, Receipt, Hardware];
        byPermission = operations.ToFrozenDictionary(operation => operation.GovernedPermission);

        // A fall-back to `settings.manage` would turn every setting added to the
        // catalogue into a gate widening. Failing at construction names the hole
        // on the first run rather than the first time a person reaches for the
        // setting.
        string[] uncovered = SettingsCatalog.All
            .Select(definition => definition.Permission)
            .Where(permission => !byPermission.ContainsKey(permission))
            .Select(permission => permission.Name)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        if (uncovered.Length > 0)
        {
            throw new InvalidOperationException(
                $"SettingsCatalog registers settings governed by [{string.Join(", ", uncovered)}], and no " +
                $"{nameof(ChangeSettingOperation)} declares those permissions. Add one subclass per permission " +
                "rather than letting the change fall back to settings.manage, which would widen the gate for every " +
                "setting behind it (CFG-SET-006, SEC-PRM-001).");
        }
    }

    public ChangeGeneralSettingOperation General { get; }

    public ChangeTaxSettingOperation Tax { get; }

    public ChangeReceiptSettingOperation Receipt { get; }

    public ChangeHardwareSettingOperation Hardware { get; }

    /// <summary>
    /// Routes to the operation that governs the change's permission.
    /// </summary>
    /// <remarks>
    /// An unknown key has no permission to route on and falls to
    /// <see cref="General"/>, which maps it to <c>UnknownSetting</c>. The refusal
    /// is the same whichever operation produces it.
    /// </remarks>
    public Task<GuardedOutcome<SettingChangeOutcome>> ChangeAsync(
        UserActor actor,
        SettingChange request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);

        SettingDefinition? definition = SettingsCatalog.Find(request.DefinitionId);

        // A known setting whose permission has no operation cannot reach this point, because the
        // constructor already refused to build in that case.
        return (definition is not null && byPermission.TryGetValue(definition.Permission, out ChangeSettingOperation? operation)
            ? operation
            : General).InvokeAsync(actor, request, cancellationToken);
    }
}
