using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Posts the go-live balance of a supplier's khata: one balancing ledger row plus its opening
/// journal on the <see cref="NumberedDocumentType.SupplierOpeningBalanceJournal"/> slot.
/// <see cref="SupplierVerdict.UnknownSupplier"/> is the outcome, never an exception, for a
/// missing supplier or a repeat posting.
/// </summary>
public sealed class PostSupplierOpeningBalanceOperation : GuardedOperation<SupplierOpeningBalance, SupplierOutcome>
{
    private readonly IPartyLedgerStore ledger;
    private readonly ISupplierStore suppliers;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <param name="ledger">Supplier khata append; <c>null</c> throws.</param>
    /// <param name="suppliers">Supplier lookup; <c>null</c> throws.</param>
    /// <param name="ids">Identifier source; <c>null</c> throws.</param>
    /// <param name="audit">Audit journal; <c>null</c> throws.</param>
    /// <param name="currency">The business's configured currency — the zero-money basis.</param>
    /// <param name="branchUid">The owning branch; tagged on every audit event.</param>
    /// <param name="registerUid">Optional; tagged on every audit event.</param>
    public PostSupplierOpeningBalanceOperation(IPartyLedgerStore ledger, ISupplierStore suppliers,
        IIdGenerator ids, IAuditWriter audit, Currency currency, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // The audit writer is checked here and also handed to the base class, which uses it for
        // refusal events.
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);
        this.ledger = ledger;
        this.suppliers = suppliers;
        this.ids = ids;
        this.audit = audit;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.SupplierEdit;

    protected override OriginationClass Originates => OriginationClass.None;

    /// <summary>
    /// Refused while the business is locked, because an opening balance changes the supplier khata.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Supplier;

    protected override async Task<SupplierOutcome> ExecuteAsync(UserActor actor, SupplierOpeningBalance request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        if (suppliers.Find(request.SupplierUid) is null)
            return new SupplierOutcome(SupplierVerdict.UnknownSupplier, request.SupplierUid);

        /*
         * A second posting for the same supplier is refused, never double-counted —
         * checked before anything is appended.
         */
        var (existing, _) = ledger.Read(KhataQuery.All(request.SupplierUid, 500), PartyKind.Supplier);
        // Only the first 500 entries read are scanned. A second posting returns UnknownSupplier
        // rather than a distinct verdict, so callers cannot tell it apart from a missing supplier.
        if (existing.Any(entry => entry.EntryType == LedgerEntryType.OpeningBalance))
            return new SupplierOutcome(SupplierVerdict.UnknownSupplier, request.SupplierUid);

        var entryId = ids.NewId();
        var zero = Money.Zero(currency);
        // A payable opening balance goes on the credit side and a receivable one on the debit
        // side. The other side is always zero in the configured currency, so exactly one side
        // carries the amount.
        var balancing = new PartyLedgerEntry(
            entryId, request.SupplierUid, PartyKind.Supplier, LedgerEntryType.OpeningBalance,
            DocumentUid: null, DocumentNumber: null, Description: null,
            Debit: request.ShopOwes ? zero : request.Amount,
            Credit: request.ShopOwes ? request.Amount : zero,
            OccurredAtUtc: request.AsOfUtc, BranchUid: branchUid, UserUid: actor.UserUid);

        // Legs are built from the same signed amount the audit records: negative when the shop
        // owes the supplier, positive when the supplier owes the shop. For example, ShopOwes with
        // Amount 250 posts -250.
        var legs = SalesPostings.Opening(2000, request.ShopOwes ? -request.Amount : request.Amount);

        // Two fresh ids are passed, one per journal leg from the opening posting. The journal date
        // is the UTC calendar date of AsOfUtc, not the local date.
        ledger.Append(balancing, legs, new[] { ids.NewId(), ids.NewId() },
            NumberedDocumentType.SupplierOpeningBalanceJournal,
            DateOnly.FromDateTime(request.AsOfUtc.UtcDateTime));

        // The audit event is written only after the append returns. If the append throws, no audit
        // record is written and the operation does not report Applied.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.PartyLedgerAdjusted,
            EntityType = AuditEntityType.Supplier,
            EntityUid = request.SupplierUid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromMoney(request.ShopOwes ? -request.Amount : request.Amount),
        }, cancellationToken).ConfigureAwait(false);
        return new SupplierOutcome(SupplierVerdict.Applied, request.SupplierUid);
    }
}
