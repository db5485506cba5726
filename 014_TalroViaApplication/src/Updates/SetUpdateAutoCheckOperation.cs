using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;

namespace TalroVia.Application.Updates;

/// <param name="Enabled">Whether the register should phone the update host for itself.</param>
public readonly record struct SetUpdateAutoCheckRequest(bool Enabled);

/// <param name="Verdict">What was done with the request.</param>
/// <param name="AutoCheck">
/// The setting as it stands now.  On <c>Changed</c> it is the new value.  On <c>NotSaved</c> it
/// still holds the old value, and on <c>Same</c> it says what was already there.
/// </param>
public readonly record struct SetUpdateAutoCheckOutcome(SetUpdateAutoCheckVerdict Verdict, bool AutoCheck);

/// <summary>
/// Turns the register's phoning on or off under the caller's name.
/// </summary>
/// <remarks>
/// <para>
/// It carries the update-install permission, because switching it off stops this register
/// learning that a release exists.
/// </para>
/// <para>
/// It audits only a change that happened.  Clicking the switch to where it already is records
/// nothing: an audited mutation is a statement that something changed.
/// </para>
/// </remarks>
public sealed class SetUpdateAutoCheckOperation
    : GuardedOperation<SetUpdateAutoCheckRequest, SetUpdateAutoCheckOutcome>
{
    /// <summary>
    /// The one fixed audit identifier for this setting.  There is one setting, so there is one id,
    /// and a random guid here would give the log an identity no report could group by.
    /// </summary>
    private static readonly Guid AutoCheckEntity = new("6d2f3a0e-91c4-4b6a-8e57-2c1d0f7b9a43");

    /// <summary>
    /// Written only through Update and read once per request; the store owns persistence.
    /// </summary>
    private readonly IUpdatePreferenceStore preferences;

    /// <exception cref="ArgumentNullException"/>
    public SetUpdateAutoCheckOperation(
        IUpdatePreferenceStore preferences,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Checked here rather than on first use, so a missing store fails at composition instead
        // of mid-request.
        ArgumentNullException.ThrowIfNull(preferences);
        this.preferences = preferences;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.UpdateInstall;

    // Reconfiguring this register rather than acting inside a shift.
    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.SoftwareUpdate;

    /// <inheritdoc/>
    protected override async Task<SetUpdateAutoCheckOutcome> ExecuteAsync(
        UserActor actor,
        SetUpdateAutoCheckRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Compared against the stored value so that a click landing where the switch already is
        // neither writes nor audits.
        bool before = preferences.Read().AutoCheck;

        // Returns before the write, so Same never touches storage and leaves no audit row.
        if (before == request.Enabled)
            return new SetUpdateAutoCheckOutcome(SetUpdateAutoCheckVerdict.Same, before);

        try
        {
            // Replaces only AutoCheck on the current value, so the check dates, reminder and
            // skipped version read back unchanged.
            preferences.Update(current => current with { AutoCheck = request.Enabled });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reported rather than left to escape.
            Faults.Report(ex, "SetUpdateAutoCheckOperation.Execute");
            // The old value goes back because nothing was stored; no audit follows, since no
            // change happened.
            return new SetUpdateAutoCheckOutcome(SetUpdateAutoCheckVerdict.NotSaved, before);
        }

        // Audited only after the write succeeded, so every row records a change that is on disk,
        // old value then new.
        await AuditAsync(
            actor,
            AuditAction.UpdateAutoCheckChanged,
            AuditEntityType.SoftwareUpdate,
            AutoCheckEntity,
            AuditValue.FromFlag(before),
            AuditValue.FromFlag(request.Enabled),
            cancellationToken).ConfigureAwait(false);

        // Reports the requested value, which now matches the store.
        return new SetUpdateAutoCheckOutcome(SetUpdateAutoCheckVerdict.Changed, request.Enabled);
    }
}
