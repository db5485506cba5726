using System.Globalization;
using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// Posts a customer khata adjustment.
/// <para>
/// A correction is recorded beside the original and the
/// sale's snapshot is never edited. Both directions, because a wrong amount is as often a thing the
/// customer carries as a thing they owe. A reason is mandatory — "adjusted" explains nothing.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerKhata)]
public sealed class AdjustKhataOperation : GuardedOperation<LedgerAdjustment, KhataOutcome>
{
    private readonly IPartyLedgerStore ledger;
    private readonly ICustomerStore customers;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Currency currency;
    private readonly Guid branch;
    private readonly Func<DateTimeOffset, DateOnly>? businessDayOf;

    internal AdjustKhataOperation(IPartyLedgerStore ledger, ICustomerStore customers, IIdGenerator ids, IClock clock,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, Currency currency,
        Func<DateTimeOffset, DateOnly>? businessDayOf = null) : base(audit, branchUid, registerUid)
    {
        this.ledger = ledger;
        this.customers = customers;
        this.ids = ids;
        this.clock = clock;
        this.currency = currency;
        this.businessDayOf = businessDayOf;
        branch = branchUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerAdjustLedger;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PartyLedgerEntry;

    protected override async Task<KhataOutcome> ExecuteAsync(UserActor actor, LedgerAdjustment request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An unknown customer gets a default balance, since there is no ledger to read one from.
        if (customers.Find(request.CustomerUid) is null) return new KhataOutcome(KhataVerdict.UnknownCustomer, Guid.Empty, default);
        // A whitespace-only reason counts as no reason. It is trimmed here and trimmed again
        // wherever the note is stored or audited.
        if (request.Note.Trim().Length == 0) return new KhataOutcome(KhataVerdict.ReasonRequired, Guid.Empty, ledger.BalanceOf(request.CustomerUid));
        // The amount must be positive, because the direction comes only from IncreasesWhatIsOwed.
        if (request.Amount.ScaledUnits <= 0) return new KhataOutcome(KhataVerdict.AmountRequired, Guid.Empty, ledger.BalanceOf(request.CustomerUid));

        var entryUid = ids.NewId();

        // Adjustments are dated by the clock and not by a request date, so a correction always
        // lands on the day it is posted.
        var msg = new PartyLedgerEntry(entryUid, request.CustomerUid, PartyKind.Customer, LedgerEntryType.ManualAdjustment,
            null, string.Empty, request.Note.Trim(),
            request.IncreasesWhatIsOwed ? request.Amount : Money.Zero(currency),
            request.IncreasesWhatIsOwed ? Money.Zero(currency) : request.Amount,
            clock.Effective, branch, actor.UserUid);

        // The correction's money travels with it: the original is left as the history it was, so the till is adjusted —
        // and only the till, the sale's own sums untouched. Which leg is which is what `Purpose` says.
        ledger.Append(msg,
            SalesPostings.KhataAdjustment(request.IncreasesWhatIsOwed ? request.Amount : -request.Amount, request.Purpose),
            [ids.NewId(), ids.NewId()], NumberedDocumentType.OnAccountSale, CustomerBusinessDay.Of(businessDayOf, clock.Effective));
        // This balance is read after the append, so the audit and the outcome both show the
        // position after the correction.
        var balance = ledger.BalanceOf(request.CustomerUid);

        // The audit text records both legs and the resulting direction and amount, so the
        // correction can be read without replaying the ledger.
        await AuditAsync(actor, AuditAction.PartyLedgerAdjusted, AuditEntityType.PartyLedgerEntry, entryUid, AuditValue.Absent,
            AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"{msg.Debit.ScaledUnits}Dr/{msg.Credit.ScaledUnits}Cr -> {balance.Direction} {balance.Amount.ScaledUnits}: {request.Note.Trim()}")),
            cancellationToken).ConfigureAwait(false);

        return new KhataOutcome(KhataVerdict.Applied, entryUid, balance);
    }
}
