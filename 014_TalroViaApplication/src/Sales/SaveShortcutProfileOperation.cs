namespace TalroVia.Application.Sales;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Sales;

/// <summary>
/// Replaces one role's shortcut profile and writes the change to the store.
/// </summary>
/// <remarks>
/// <para>
/// The whole profile is rewritten at once. Departures whose chord is unusable are refused whole, and
/// the remaining departures are checked for conflicts across every role's resulting profile before
/// the store is written.
/// </para>
/// <para>
/// <see cref="Permissions.SettingsManage"/> is what gates this.
/// </para>
/// <para>
/// <b>Attribution</b> is a register operator
/// (<see cref="OriginationClass.CoordinatorOnly"/>).
/// </para>
/// </remarks>
public sealed class SaveShortcutProfileOperation
    : GuardedOperation<ShortcutProfileChange, ShortcutProfileOutcome>
{
    /// <summary>
    /// The shortcut override store; read whole before a change and rewritten one role at a time.
    /// </summary>
    private readonly IShortcutOverrideStore store;
    /// <summary>
    /// Called on every save, so the set of roles checked for conflicts is the one current at that
    /// moment.
    /// </summary>
    private readonly Func<IReadOnlyList<Guid>> roles;

    public SaveShortcutProfileOperation(
        IShortcutOverrideStore store,
        Func<IReadOnlyList<Guid>> roles,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(audit);

        this.store = store;
        this.roles = roles;
    }

    protected override PermissionKey RequiredPermission
        => Permissions.SettingsManage;

    protected override OriginationClass Originates
        => OriginationClass.CoordinatorOnly;

    /// <summary>Changing the controls out from under a locked till would leave the operator who unlocks
    /// it re-learning keys they did nothing to change.</summary>
    protected override bool BlockedWhileLocked
        => true;

    protected override AuditEntityType RefusedEntityType
        => AuditEntityType.Setting;

    protected override async Task<ShortcutProfileOutcome> ExecuteAsync(
        UserActor actor,
        ShortcutProfileChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Read before anything is written, so the audit's before-value is the role's profile as it
        // stood.
        var before = store.All();
        var departures = request.Departures ?? [];

        // A command with no chord reaches for nothing — the key intercept cannot see it — and one
        // carrying more than its own can never be struck on its own. Taken whole, like a conflict.
        // Checked before conflicts: there is nothing to conflict with an unusable chord.
        var unusable = departures
            .Where(departure => !ShortcutProfile.IsUsable(departure.Command, departure.Chord))
            .Select(departure => departure.Command)
            .ToList();

        if (unusable.Count > 0)
        {
            return new ShortcutProfileOutcome(ShortcutProfileVerdict.Unusable, Rejected: unusable);
        }

        // Every other role's overrides plus this role's new ones: the profile set as it would be
        // after the save.
        var resulting = new List<ShortcutOverride>();
        // The role's old overrides are dropped, not merged, so a departure left out of the request
        // is removed rather than kept.
        resulting.AddRange(before.Where(each => each.RoleUid != request.RoleUid));
        resulting.AddRange(departures);

        // Conflicts are judged across all roles at once, because a chord can be fine inside one
        // role and still clash with another.
        var conflicting = ShortcutOverlay.ConflictsAcross(roles(), resulting);

        if (conflicting.Count > 0)
        {
            return new ShortcutProfileOutcome(ShortcutProfileVerdict.Conflicts, conflicting);
        }

        // The store is written only after both checks pass, so a refused change never leaves a
        // partial profile behind.
        store.Replace(request.RoleUid, departures);

        // The audit runs after the store write, so a trail entry only exists for a profile that
        // was saved.
        await AuditAsync(
            actor,
            AuditAction.SettingChanged,
            AuditEntityType.Setting,
            request.RoleUid == Guid.Empty ? null : request.RoleUid,
            before: AuditValue.FromText(Render(before.Where(each => each.RoleUid == request.RoleUid))),
            after: AuditValue.FromText(Render(departures)),
            cancellationToken).ConfigureAwait(false);

        return new ShortcutProfileOutcome(ShortcutProfileVerdict.Applied);
    }

    /// <summary>A stable rendering of one profile, for the audit trail rather than for any consumer.</summary>
    private static string Render(IEnumerable<ShortcutOverride> departures)
    {
        // Ordered by command so the same profile always renders the same text, whatever order the
        // request gave.
        return string.Join(
            "; ",
            departures
                .OrderBy(each => each.Command)
                .Select(each => FormattableString.Invariant(
                    $"{each.Command}={(each.Chord.IsPresent ? each.Chord.ToString() : "disabled")}")));
    }
}
