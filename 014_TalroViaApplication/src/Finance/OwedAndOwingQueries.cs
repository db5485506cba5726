using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// One party's standing position.
/// </summary>
[EditionFeature(Feature.ReportsTier1)]
public readonly record struct OwedPartyRow(
    Guid PartyUid,
    string Name,
    /// <summary>Signed scaled units.</summary>
    long NetScaled,
    /// <summary>The last matching movement, when one exists.</summary>
    DateTimeOffset? LastMovementUtc,
    /// <summary>The agreed settlement term in days.</summary>
    int TermsDays,
    bool CustomerSeller = false);

/// <summary>
/// The request for either side of what is owed and owing.
/// </summary>
/// <remarks>
/// <para>
/// The customer side is gated to <see cref="Permissions.CustomerViewBalance"/>;
/// the supplier side to <see cref="Permissions.PurchaseView"/>.
/// </para>
/// </remarks>
[EditionFeature(Feature.ReportsTier1)]
public readonly record struct OwedQuery;

/// <summary>
/// Which parties the active branches are owed by. Customer side.
/// </summary>
[EditionFeature(Feature.ReportsTier1)]
public sealed class ViewOwedCustomersOperation : GuardedOperation<OwedQuery, OwedSide>
{
    /// <summary>
    /// The reader is required and is held for the life of the operation.
    /// </summary>
    private readonly OwedAndOwingReader reader;

    /// <param name="reader">The account balance reader, constructed over the host.</param>
    /// <param name="audit">The audit writer.</param>
    /// <param name="branchUid">The branch this request is bound to.</param>
    /// <param name="registerUid">The till, or <see langword="null"/> at back office.</param>
    public ViewOwedCustomersOperation(OwedAndOwingReader reader, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // A null reader fails at construction rather than when the first request runs.
        ArgumentNullException.ThrowIfNull(reader);
        this.reader = reader;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.CustomerViewBalance;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    /// <inheritdoc/>
    protected override async Task<OwedSide> ExecuteAsync(UserActor actor, OwedQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The read happens before the audit, so the audit entry can record how many parties were
        // returned.
        OwedSide side = reader.Customers();

        // The view is audited with no single entity, since it covers every customer. Only the
        // count is written, never the balances.
        await AuditAsync(
            actor,
            AuditAction.CustomerLedgerViewed,
            AuditEntityType.Customer,
            entityUid: null,
            before: AuditValue.Absent,
            after: AuditValue.FromText(FormattableString.Invariant($"owed and owing, customers: {side.Count}")),
            cancellationToken)
            .ConfigureAwait(false);

        return side;
    }
}

/// <summary>
/// Which parties the active branches owe. Supplier side.
/// </summary>
[EditionFeature(Feature.ReportsTier1)]
public sealed class ViewOwedSuppliersOperation : GuardedOperation<OwedQuery, OwedSide>
{
    private readonly OwedAndOwingReader reader;

    /// <inheritdoc cref="ViewOwedCustomersOperation(OwedAndOwingReader,IAuditWriter,Guid,Guid?)"/>
    public ViewOwedSuppliersOperation(OwedAndOwingReader reader, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reader);
        this.reader = reader;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.PurchaseView;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    /// <inheritdoc/>
    protected override Task<OwedSide> ExecuteAsync(UserActor actor, OwedQuery request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The supplier result is returned straight from the reader; this method itself writes no
        // audit entry.
        return Task.FromResult(reader.Suppliers());
    }
}
