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
/// Sets a customer's single opening balance.
/// <para>
/// Two directions: what the shop already gave, and is owed
/// (a <see cref="OpeningBalanceEntry.CustomerOwes"/> opening debit), or what the customer already paid on account
/// (the mirrored credit). A single entered amount plus a direction — the double entry is the
/// application's job, never the cashier's. As at a date, so the ageing and the snapshot know which
/// money had to move.
/// </para>
/// <para>
/// **One opening balance, once.** A second is refused — the customer already carries one.
/// Re-entering it would double it. Anything further is a
/// posted *adjustment*, which is what this ledger is for.
/// </para>
/// </summary>
[EditionFeature(Feature.CustomerKhata)]
public sealed class SetOpeningBalanceOperation : GuardedOperation<OpeningBalanceEntry, KhataOutcome>
{
    private readonly IPartyLedgerStore ledger;
    private readonly ICustomerStore customers;
    private readonly IIdGenerator ids;
    private readonly Currency currency;
    private readonly Guid branch;
    private readonly Func<DateTimeOffset, DateOnly>? businessDayOf;

    /// <summary>
    /// The branch is kept both by the base and here, because every ledger row written below is
    /// stamped with it.
    /// </summary>
    internal SetOpeningBalanceOperation(IPartyLedgerStore ledger, ICustomerStore customers, IIdGenerator ids,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, Currency currency,
        Func<DateTimeOffset, DateOnly>? businessDayOf = null) : base(audit, branchUid, registerUid)
    {
        this.ledger = ledger;
        this.customers = customers;
        this.ids = ids;
        this.currency = currency;
        this.businessDayOf = businessDayOf;
        branch = branchUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerEditCredit;
    protected override OriginationClass Originates => OriginationClass.None;
    /// <summary>
    /// Refused while locked, since an opening balance moves money and posts journal entries.
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PartyLedgerEntry;

    protected override async Task<KhataOutcome> ExecuteAsync(UserActor actor, OpeningBalanceEntry request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An unknown customer gets a default balance, as there is no ledger to read a balance
        // from.
        if (customers.Find(request.CustomerUid) is null) return new KhataOutcome(KhataVerdict.UnknownCustomer, Guid.Empty, default);
        // A zero or negative amount is refused, because the direction flag carries the sign and a
        // signed amount would flip it twice.
        if (request.Amount.ScaledUnits <= 0) return new KhataOutcome(KhataVerdict.AmountRequired, Guid.Empty, ledger.BalanceOf(request.CustomerUid));

        // One opening balance, once. Refused before anything is written.
        var existing = ledger.Read(KhataQuery.All(request.CustomerUid, int.MaxValue)).Entries;
        // This scans every entry for the customer, so the check holds however many adjustments
        // have been posted since.
        if (existing.Any(static entry => entry.EntryType == LedgerEntryType.OpeningBalance))
            return new KhataOutcome(KhataVerdict.OpeningBalanceAlreadySet, Guid.Empty, ledger.BalanceOf(request.CustomerUid));

        // The ledger row id is also the audit entity id and the id returned, so all three point at
        // the same row.
        var entryUid = ids.NewId();
        // Exactly one side holds the amount and the other is zero in the shop currency. An owed
        // 500 becomes 500 Dr / 0 Cr, and a prepaid 500 becomes 0 Dr / 500 Cr.
        var money = new PartyLedgerEntry(entryUid, request.CustomerUid, PartyKind.Customer, LedgerEntryType.OpeningBalance,
            null, string.Empty, request.Note.Trim(),
            request.CustomerOwes ? request.Amount : Money.Zero(currency),
            request.CustomerOwes ? Money.Zero(currency) : request.Amount,
            request.AsOfUtc, branch, actor.UserUid);

        // An opening balance on account (CustomerOwes = true) is what the till is *owed*: the customer walked off with
        // the goods and the shop is waiting for the money — an account sale but with no sale to
        // hang it on. An opening on credit is the mirror: the customer walked in already paid up, and the shop carries
        // an advance it will be netting against future sales. The journal entry and the ledger row go together in
        // one append.
        ledger.Append(money, SalesPostings.Opening(1200, request.CustomerOwes ? request.Amount : -request.Amount),
            [ids.NewId(), ids.NewId()], NumberedDocumentType.OnAccountSale, CustomerBusinessDay.Of(businessDayOf, request.AsOfUtc));

        // The balance is read after the append, so the outcome reports the balance with the new
        // row included.
        var balance = ledger.BalanceOf(request.CustomerUid);

        // The audit is written only after the append succeeds, so a refused or failed opening
        // leaves no Add record.
        await AuditAsync(actor, AuditAction.PartyLedgerAdjusted, AuditEntityType.PartyLedgerEntry, entryUid, AuditValue.Absent,
            AuditValue.FromText(string.Create(CultureInfo.InvariantCulture,
                $"opening {money.Debit.ScaledUnits}Dr/{money.Credit.ScaledUnits}Cr as of {request.AsOfUtc:O}: {request.Note.Trim()}")),
            cancellationToken).ConfigureAwait(false);

        return new KhataOutcome(KhataVerdict.Applied, entryUid, balance);
    }
}
