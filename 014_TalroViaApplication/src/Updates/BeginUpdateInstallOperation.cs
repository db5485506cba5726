using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Updates;

/// <param name="FromVersion">The version the installed copy identifies itself as.</param>
/// <param name="ToVersion">The version <paramref name="FromVersion"/> becomes.</param>
/// <param name="UpdateWithTillSessionOpen">
/// The shop has been asked — and said — that an update may be taken up with a shift open.  Without
/// it, an open shift refuses the update, because a replaced copy closes someone's register.
/// </param>
public readonly record struct BeginUpdateInstallRequest(
    ReleaseVersion FromVersion,
    ReleaseVersion ToVersion,
    bool UpdateWithTillSessionOpen);

/// <param name="Verdict">Whether the install may begin, or why not.</param>
public readonly record struct BeginUpdateInstallOutcome(BeginUpdateInstallVerdict Verdict);

/// <summary>
/// Decides whether an update install may begin and, failing that, names why not.
/// </summary>
/// <remarks>
/// <para>
/// Refusals are ordinary outcomes and are deliberately not audited: "a sale is on screen" is the
/// shift doing its job.  Acceptance is audited here, with the version being left and the version
/// being installed.
/// </para>
/// <para>
/// It refuses while a shift is open, unless the shop has opted in, because a restart replaces the
/// whole install.
/// </para>
/// </remarks>
public sealed class BeginUpdateInstallOperation
    : GuardedOperation<BeginUpdateInstallRequest, BeginUpdateInstallOutcome>
{
    /// <summary>One fixed audit id, the same value the auto-check setting uses.</summary>
    private static readonly Guid UpdateEntity = new("6d2f3a0e-91c4-4b6a-8e57-2c1d0f7b9a43");

    /// <summary>
    /// Held as functions, not values, so each request reads the state live.
    /// </summary>
    private readonly Func<bool> saleIsOnScreen;
    private readonly Func<bool> tillSessionIsOpen;

    /// <exception cref="ArgumentNullException"/>
    public BeginUpdateInstallOperation(
        Func<bool> saleIsOnScreen,
        Func<bool> tillSessionIsOpen,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Both checks are required; without either, the guard could not refuse.
        ArgumentNullException.ThrowIfNull(saleIsOnScreen);
        ArgumentNullException.ThrowIfNull(tillSessionIsOpen);
        this.saleIsOnScreen = saleIsOnScreen;
        this.tillSessionIsOpen = tillSessionIsOpen;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.UpdateInstall;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.SoftwareUpdate;

    /// <inheritdoc/>
    protected override async Task<BeginUpdateInstallOutcome> ExecuteAsync(
        UserActor actor,
        BeginUpdateInstallRequest request,
        CancellationToken cancellationToken)
    {
        // The base supplies the actor; a null here is a caller fault, not a refusal.
        ArgumentNullException.ThrowIfNull(actor);

        // Re-read at the moment of the request rather than displayed once: a sale can be begun, or a
        // till opened, between the page first loading and the shop's click.
        if (saleIsOnScreen())
            return new BeginUpdateInstallOutcome(BeginUpdateInstallVerdict.SaleOnScreen);

        // The shop's consent lifts only the shift check; a sale on screen refuses regardless, and
        // is tested first so it is the reason given when both hold.
        if (!request.UpdateWithTillSessionOpen && tillSessionIsOpen())
            return new BeginUpdateInstallOutcome(BeginUpdateInstallVerdict.TillSessionOpen);

        // Reached only once both checks pass, so the log holds acceptances alone, each with the
        // version left and the version installed.
        await AuditAsync(
            actor,
            AuditAction.UpdateInstallStarted,
            AuditEntityType.SoftwareUpdate,
            UpdateEntity,
            AuditValue.FromText(request.FromVersion.ToString()),
            AuditValue.FromText(request.ToVersion.ToString()),
            cancellationToken).ConfigureAwait(false);

        // Accepted only permits the install to begin; this method starts nothing itself.
        return new BeginUpdateInstallOutcome(BeginUpdateInstallVerdict.Accepted);
    }
}
