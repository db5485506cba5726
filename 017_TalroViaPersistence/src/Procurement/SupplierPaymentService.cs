/*
 * Records supplier payments and their voids as rows in a SQLite store, and builds payment rows for
 * other writers to commit inside their own transactions. PayAsync checks the supplier, the amount,
 * a replayed client key and the numbering series first. It then opens a journal operation and,
 * inside one BEGIN IMMEDIATE transaction, plans an optional credit-applied document and an
 * optional money payment against the supplier's open bills before writing every planned row.
 * VoidAsync prepares a reversal from a read outside the transaction and checks the payment again
 * inside it. A PaymentRefusal thrown inside either transaction rolls the transaction back and
 * abandons the journal operation. AtSave, TradeInSettlementRows and PrepareReversalForTradeIn hand
 * out checks or rows that a bill save or a sale writes on its own connection.
 */
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Numbering;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// Pays a supplier and voids such a payment. A payment commits its <c>supplier_payment</c> row, the
/// <c>supplier_payment_allocation</c> rows naming the bills it settled, the supplier's account entry, its
/// ledger legs and, when the money left the drawer, its <c>cash_movement</c>, all in one transaction. A void is
/// a reversing payment that names the original and mirrors every one of those rows.
/// </summary>
public sealed class SupplierPaymentService : ISupplierPaymentWriter, IWritesAuditWithinTransaction, IPaymentFundsProbe
{
    /// <summary>
    /// Column order here fixes the indices Read uses, 0 for uid through 10 for reference, so any
    /// change here must change Read too. The coalesced columns read back as empty text or zero
    /// instead of NULL. The three uid columns left bare are read as nullable.
    /// </summary>
    private const string PaymentColumns = """
        uid, coalesce(document_number, ''), supplier_uid, coalesce(amount_e4, 0), coalesce(allocated_e4, 0),
        coalesce(method_name, ''), account_uid, cash_movement_uid, reverses_uid, coalesce(credit_applied, 0),
        coalesce(reference, '')
        """;

    private readonly DatastoreWriter writer;
    private readonly INumberingSeriesStore series;
    private readonly ISupplierStore suppliers;
    private readonly OperationJournal journal;
    private readonly OplogWriter oplog;
    private readonly IIdGenerator ids;
    private readonly BusinessDayCalendar calendar;
    /// <summary>
    /// Built in the constructor from the clock, the confidence source and the device ordinal. It
    /// supplies EffectiveUtc for the journal and the timestamps each write shares.
    /// </summary>
    private readonly SecurityRowStamp stamp;
    private readonly Currency currency;
    /// <summary>
    /// Bound into every payment, party ledger, ledger and cash movement row this service builds.
    /// </summary>
    private readonly Guid branchUid;
    /// <summary>
    /// When this is null, OpenSession finds no session, so every drawer payment is refused with
    /// NoOpenSession.
    /// </summary>
    private readonly Guid? registerUid;
    private readonly int deviceOrdinal;
    /// <summary>
    /// Null means AuditsWithinTransaction is false; it is passed as is to AuditWithin.Append on
    /// every write.
    /// </summary>
    private readonly InTransactionAudit? withinAudit;
    /// <summary>
    /// Invoked each time PolicyNow is read, so the answer follows the current setting rather than a
    /// copy.
    /// </summary>
    private readonly Func<BelowZeroPolicy>? belowZeroPolicy;

    /// <summary>
    /// Without a <paramref name="belowZeroPolicy"/> the service answers with its own rule: a payment
    /// goes below zero only when the payer agreed to it (<see cref="BelowZeroPolicy.Ask"/>).
    /// </summary>
    public SupplierPaymentService(
        DatastoreWriter writer,
        INumberingSeriesStore series,
        ISupplierStore suppliers,
        OperationJournal journal,
        OplogWriter oplog,
        IClock clock,
        Func<TimeConfidence> confidence,
        IIdGenerator ids,
        BusinessDayCalendar calendar,
        Currency currency,
        Guid branchUid,
        Guid? registerUid,
        int deviceOrdinal,
        InTransactionAudit? withinAudit = null,
        Func<BelowZeroPolicy>? belowZeroPolicy = null)
    {
        // Required collaborators fail fast here. The clock and confidence source are only handed
        // to the stamp below, and withinAudit and belowZeroPolicy may stay null.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(suppliers);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(oplog);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(calendar);
        this.writer = writer;
        this.series = series;
        this.suppliers = suppliers;
        this.journal = journal;
        this.oplog = oplog;
        this.ids = ids;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.deviceOrdinal = deviceOrdinal;
        this.withinAudit = withinAudit;
        this.belowZeroPolicy = belowZeroPolicy;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public bool AuditsWithinTransaction => withinAudit is not null;

    /// <inheritdoc />
    public BelowZeroPolicy PolicyNow => belowZeroPolicy?.Invoke() ?? BelowZeroPolicy.Ask;

    /// <summary>What the account a payment would leave from holds now, the same account a payment picks; null when
    /// there is no such active account.</summary>
    public Money? HeldBy(Guid? accountUid, bool fromCashDrawer) => writer.Read(connection =>
    {
        // SourceAccount throws a refusal when no active account matches, and the catch turns that
        // into a null answer. A drawer query with no open session reads the account's net rather
        // than the drawer's expected cash.
        try
        {
            var account = SourceAccount(connection, accountUid, fromCashDrawer);
            // The cast makes the lambda's result nullable so the catch branch can return null.
            return (Money?)Held(connection, account, fromCashDrawer ? OpenSession(connection, registerUid) : null);
        }
        catch (PaymentRefusal)
        {
            return null;
        }
    });

    /// <inheritdoc />
    public async Task<SupplierPaymentOutcome> PayAsync(
        Guid actorUid, PaySupplier request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Checked before any other step, outside any transaction: a missing or inactive supplier
        // ends the call with no journal operation opened.
        if (suppliers.Find(request.SupplierUid) is not { Status: SupplierStatus.Active })
        {
            return SupplierPaymentOutcome.Refused(SupplierPaymentVerdict.UnknownSupplier, currency);
        }

        // A null, zero or negative credit counts as zero, so only a positive credit starts the
        // credit part.
        var credit = request.Credit is { ScaledUnits: > 0 } asked ? asked : Money.Zero(currency);
        // A negative amount is refused. A zero amount passes only with a positive credit, for
        // example Amount 0 with credit 50 is a credit-only payment.
        if (request.Amount.ScaledUnits < 0 || (request.Amount.ScaledUnits == 0 && credit.ScaledUnits == 0))
        {
            return SupplierPaymentOutcome.Refused(SupplierPaymentVerdict.AmountRequired, currency);
        }

        // An empty key skips the replay lookup. A stored payment with the same key returns its
        // recorded outcome and writes nothing. Only the money payment row stores the key, because
        // the credit document is written with a null key.
        if (request.ClientKey is { } key && key != Guid.Empty && Replay(key) is { } replayed)
        {
            return replayed;
        }

        // A missing or unbuildable series is refused here, before a journal operation exists to
        // abandon.
        if (!TryNumbering(out var definition, out var numbering))
        {
            return SupplierPaymentOutcome.Refused(SupplierPaymentVerdict.NoNumberingSeries, currency);
        }

        // Opened before the transaction. Every later exit either completes it inside the write
        // through Complete or abandons it in one of the catch blocks below.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.SupplierPayment, stamp.EffectiveUtc);
        // Taken once, so the credit document, the payment and every ledger, party and cash row
        // share one instant and one business day.
        var timestamps = stamp.Take();
        var businessDay = calendar.DayOf(timestamps.OccurredAtUtc);
        try
        {
            // InTransaction wraps the work in BEGIN IMMEDIATE. A PaymentRefusal thrown anywhere
            // inside rolls back and reaches the first catch below.
            return await writer.Submit(connection => InTransaction(connection, () =>
            {
                // Rows are only collected while planning and written after both parts pass their
                // checks. A refusal in the money part therefore leaves no row of the credit part,
                // and a number allocated on this connection rolls back with the rest.
                var written = new List<FinalisationRow>();
                var plannedCredit = Money.Zero(currency);
                var creditNumber = (string?)null;
                var creditUid = Guid.Empty;
                var paymentUid = Guid.Empty;
                var number = string.Empty;
                var allocated = Money.Zero(currency);
                Money? overdrawn = null;
                // Read inside the transaction, oldest first, each bill carrying what is still owed
                // on it.
                var open = OpenBills(connection, request.SupplierUid);

                // The credit part runs first, so credit settles the oldest bills before any money
                // does.
                if (credit.ScaledUnits > 0)
                {
                    // The credit is what the supplier holds now; a figure that moved since the
                    // request was composed is refused rather than silently changed.
                    if (SupplierCreditReads.On(connection, request.SupplierUid, currency) < credit)
                    {
                        throw new PaymentRefusal(SupplierPaymentVerdict.CreditChanged);
                    }

                    // Bills A owing 30 and B owing 50 with a credit of 40 give allocations A 30
                    // and B 10.
                    var creditAllocations = OldestFirst(open, credit);
                    creditUid = ids.NewId();
                    var allocation = Allocate(numbering, connection, timestamps);
                    creditNumber = allocation.DocumentNumber;
                    plannedCredit = credit;
                    // The credit document has no account, cash movement or ledger entry, and
                    // CreditApplied is true. Only this row and its allocation rows record it.
                    written.Add(PaymentRow(new PaymentRecord(
                        creditUid, allocation.DocumentNumber, definition.Uid, allocation.Number, request.SupplierUid,
                        credit, Sum(creditAllocations), request.MethodName, null, request.Reference, request.Note,
                        null, null, null, null, actorUid, request.ApprovedBy, operation.Key.Value, null, true),
                        timestamps, businessDay));
                    written.AddRange(creditAllocations.Select(line => AllocationRow(ids.NewId(), creditUid, line.BillUid, line.Amount)));
                    // The money part then sees only what the credit left. In the example, open
                    // becomes B owing 40, and A drops out once it is fully settled.
                    open = Less(open, creditAllocations);
                }

                if (request.Amount.ScaledUnits > 0)
                {
                    // Refuses with UnknownAccount when the named account, or the branch's drawer
                    // cash account, is not active.
                    var account = SourceAccount(connection, request.AccountUid, request.FromCashDrawer);
                    // A drawer payment needs an open session on this device's register, whose cash
                    // the payment takes out.
                    var session = request.FromCashDrawer ? OpenSession(connection, registerUid) : null;
                    if (request.FromCashDrawer && session is null)
                    {
                        throw new PaymentRefusal(SupplierPaymentVerdict.NoOpenSession);
                    }

                    // Null when the account covers the amount. With an overdraft allowed it is the
                    // balance that fell short, reported as OverdrawnFrom. Otherwise the refusal
                    // carries the balance, which becomes the refused outcome's Available.
                    overdrawn = Shortfall(connection, account, session, request.Amount, request.AllowOverdraft);
                    // Automatic allocation runs oldest first. Explicit lines must each name an
                    // open bill, stay within what is owed and total no more than the amount.
                    var lines = request.Allocation.Automatic
                        ? OldestFirst(open, request.Amount)
                        : Exactly(open, request.Allocation.Lines, request.Amount);
                    // Continuing the example, 60 paid automatically against B owing 40 allocates
                    // 40, and the outcome reports 20 unallocated.
                    allocated = Sum(lines);
                    paymentUid = ids.NewId();
                    var allocation = Allocate(numbering, connection, timestamps);
                    number = allocation.DocumentNumber;
                    written.AddRange(MoneyRows(new PaymentRecord(
                        paymentUid, number, definition.Uid, allocation.Number, request.SupplierUid, request.Amount,
                        allocated, request.MethodName, account.Uid, request.Reference, request.Note,
                        null, null, null, null, actorUid, request.ApprovedBy, operation.Key.Value, request.ClientKey, false),
                        lines, account, session, timestamps, businessDay));
                }

                // The money payment is the reported document when there is one; a credit-only
                // request reports the credit document and its number.
                var documentUid = paymentUid != Guid.Empty ? paymentUid : creditUid;
                // Available starts at zero here and is filled from a fresh read once the rows are
                // written.
                var outcome = new SupplierPaymentOutcome(
                    SupplierPaymentVerdict.Recorded, documentUid, paymentUid != Guid.Empty ? number : creditNumber ?? string.Empty,
                    request.Amount, allocated, request.Amount - allocated, Money.Zero(currency),
                    CreditApplied: plannedCredit.ScaledUnits > 0 ? plannedCredit : null,
                    CreditDocumentNumber: creditNumber,
                    OverdrawnFrom: overdrawn);
                // Written in planning order: the credit document before its allocations, then the
                // payment before its allocation, party ledger, ledger and cash rows.
                foreach (var row in written)
                {
                    FinalisationTransaction.Write(connection, row);
                }

                // Read after the writes so the figure includes this payment's own effect on the
                // supplier's credit.
                outcome = outcome with { Available = SupplierCreditReads.On(connection, request.SupplierUid, currency) };
                // Only the single documentUid chosen above is queued and used to complete the
                // operation.
                Complete(connection, operation, documentUid, timestamps.OccurredAtUtc);
                AuditWithin.Append(withinAudit, connection, request.AuditWithin, outcome, timestamps);
                return outcome;
            }), cancellationToken).ConfigureAwait(false);
        }
        catch (PaymentRefusal refusal)
        {
            // A refusal leaves the store untouched because the transaction rolled back, so only
            // the journal operation needs abandoning.
            journal.Abandon(operation, stamp.EffectiveUtc);
            return SupplierPaymentOutcome.Refused(refusal.Verdict, currency) with { Available = refusal.Available ?? Money.Zero(currency) };
        }
        catch
        {
            // Any other failure has also been rolled back by InTransaction; the operation is
            // abandoned and the exception rethrown.
            journal.Abandon(operation, stamp.EffectiveUtc);
            throw;
        }
    }

    /// <inheritdoc />
    public async Task<SupplierPaymentOutcome> VoidAsync(
        Guid actorUid, VoidSupplierPayment request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null or whitespace-only reason trims to empty and is refused.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return SupplierPaymentOutcome.Refused(SupplierPaymentVerdict.ReasonRequired, currency);
        }

        // A payment that a trade-in names as its settlement or its payout cannot be voided here.
        // The single bound uid serves both ?1 uses.
        if (writer.Read(connection => CatalogRead.Count(connection,
                "SELECT count(*) FROM trade_in WHERE settlement_payment_uid = ?1 OR payout_payment_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, request.PaymentUid))) > 0)
        {
            return SupplierPaymentOutcome.Refused(SupplierPaymentVerdict.FromTradeIn, currency);
        }

        // Reads outside the transaction and refuses an unknown, already voided or reversing
        // payment, or a missing numbering series, before any operation opens.
        var reversal = PrepareReversal(request.PaymentUid, reason, out var verdict);
        if (reversal is null)
        {
            return SupplierPaymentOutcome.Refused(verdict, currency);
        }

        // Opened only after the pre-checks, so their refusals leave no operation behind.
        var operation = journal.Open(deviceOrdinal, OplogEntityKind.SupplierPayment, stamp.EffectiveUtc);
        var timestamps = stamp.Take();
        // Bundles the instant, its business day and the timestamps that the reversal's rows all
        // share.
        var instant = new StockMovementInstant(timestamps.OccurredAtUtc, calendar.DayOf(timestamps.OccurredAtUtc), timestamps);
        try
        {
            return await writer.Submit(connection => InTransaction(connection, () =>
            {
                // Inside the write: nothing has voided the payment, nor spent the credit it left,
                // since it was read.
                if (Read(connection, request.PaymentUid) is not { } now || now.ReversesUid is not null || IsReversed(connection, now.Uid))
                {
                    // Also refuses a payment that is itself a reversal, which cannot be voided in
                    // turn.
                    throw new PaymentRefusal(SupplierPaymentVerdict.AlreadyVoided);
                }

                // The unallocated part of a money payment stands as supplier credit. Amount 100
                // with 70 allocated leaves 30, and if the supplier now holds only 20 the void
                // would take back credit already spent, so it is refused. Credit-applied documents
                // skip this check.
                if (!now.CreditApplied && now.Amount - now.Allocated > SupplierCreditReads.On(connection, now.SupplierUid, currency))
                {
                    throw new PaymentRefusal(SupplierPaymentVerdict.CreditInUse);
                }

                // Rows allocates the reversal's number on this connection, inside this
                // transaction.
                foreach (var row in reversal.Rows(connection, instant, actorUid, new DocumentOperation(operation.Key, operation)))
                {
                    FinalisationTransaction.Write(connection, row);
                }

                // Available is read after the reversal rows are written, so it reflects the void.
                var outcome = new SupplierPaymentOutcome(
                    SupplierPaymentVerdict.Recorded, reversal.ReversalUid, reversal.DocumentNumber, now.Amount, now.Allocated,
                    now.Amount - now.Allocated, SupplierCreditReads.On(connection, now.SupplierUid, currency));
                // A void enqueues nothing for the branch network: no document kind carries a payment's void.
                new SqliteOperationStore(connection).RecordResolution(operation.Complete(reversal.ReversalUid, timestamps.OccurredAtUtc));
                // Appended inside the same transaction, so the audit lands only if the void
                // commits.
                AuditWithin.Append(withinAudit, connection, request.AuditWithin, outcome, timestamps);
                return outcome;
            }), cancellationToken).ConfigureAwait(false);
        }
        catch (PaymentRefusal refusal)
        {
            journal.Abandon(operation, stamp.EffectiveUtc);
            return SupplierPaymentOutcome.Refused(refusal.Verdict, currency);
        }
        catch
        {
            journal.Abandon(operation, stamp.EffectiveUtc);
            throw;
        }
    }

    /// <summary>
    /// A payment made as a bill is saved, against that bill alone, checked before the bill's transaction
    /// so a refused payment stops the bill too. The rows are built inside the bill's transaction.
    /// </summary>
    internal PaymentAtSave AtSave(
        Guid supplierUid, Money amount, string methodName, Guid? accountUid, bool fromCashDrawer, bool allowOverdraft, Guid? clientKey)
    {
        // Checked first so a missing series refuses the bill's payment before any read.
        if (!TryNumbering(out var definition, out var numbering))
        {
            return new PaymentAtSave(this, SupplierPaymentVerdict.NoNumberingSeries);
        }

        try
        {
            // A plain read with no write lock. The account, drawer session and balance are checked
            // now, and the bill's transaction writes the rows later.
            return writer.Read(connection =>
            {
                var account = SourceAccount(connection, accountUid, fromCashDrawer);
                var session = fromCashDrawer ? OpenSession(connection, registerUid) : null;
                if (fromCashDrawer && session is null)
                {
                    throw new PaymentRefusal(SupplierPaymentVerdict.NoOpenSession);
                }

                var overdrawn = Shortfall(connection, account, session, amount, allowOverdraft);
                // The uid is fixed now, while the draft keeps an empty uid, number and user that
                // Rows fills on the bill's connection. Allocated is the whole amount, against the
                // one bill.
                return new PaymentAtSave(this, null)
                {
                    PaymentUid = ids.NewId(),
                    Allocated = amount,
                    OverdrawnFrom = overdrawn,
                    Numbering = numbering,
                    Draft = new PaymentRecord(Guid.Empty, string.Empty, definition.Uid, 0, supplierUid, amount, amount,
                        methodName, account.Uid, string.Empty, string.Empty, null, null, null, null, Guid.Empty, null, null, clientKey, false),
                    Account = account,
                    FromCashDrawer = fromCashDrawer,
                };
            });
        }
        catch (PaymentRefusal refusal)
        {
            // The refused instance carries the verdict and, for an uncovered amount, what the
            // account held.
            return new PaymentAtSave(this, refusal.Verdict) { Available = refusal.Available };
        }
    }

    /// <summary>
    /// The reversal of a payment a trade-in made, to be written with the amended sale; null when the
    /// payment is unknown or already reversed.
    /// </summary>
    internal PaymentReversalAtVoid? PrepareReversalForTradeIn(Guid paymentUid, string reason) =>
        PrepareReversal(paymentUid, reason, out _);

    /// <summary>
    /// The payment a trade-in makes to its seller out of what the sale took for the device: from the trade-in
    /// clearing account, against the trade-in's bill, written inside the sale's transaction.
    /// </summary>
    internal IReadOnlyList<FinalisationRow> TradeInSettlementRows(
        DatastoreConnection connection, StockMovementInstant instant, Guid actorUid, Guid supplierUid, Guid billUid, Money amount,
        Guid paymentUid, NumberingSeriesDefinition definition, NumberingSeries numbering, string methodName)
    {
        // Numbered on the sale's connection, so the allocation commits or rolls back with the
        // sale.
        var allocation = Allocate(numbering, connection, instant.Timestamps);
        // Links the payment row to its party ledger row.
        var ledgerEntryUid = ids.NewId();
        // This local journal holds ledger postings; it hides the operation journal field within
        // this method.
        var journal = PurchasePostings.TradeInSettlement(amount);
        // The settlement has no operation of its own, so it is queued with OperationKey.None.
        Queue(connection, paymentUid, OperationKey.None, instant.OccurredAtUtc);
        // No account uid and no cash movement are stored, and the whole amount is allocated to the
        // trade-in's bill.
        var rows = new List<FinalisationRow>
        {
            PaymentRow(new PaymentRecord(paymentUid, allocation.DocumentNumber, definition.Uid, allocation.Number, supplierUid, amount,
                amount, methodName, null, string.Empty, null, null, ledgerEntryUid, null, null, actorUid, null, null, null,
                false), instant.Timestamps, instant.BusinessDay),
            AllocationRow(ids.NewId(), paymentUid, billUid, amount),
            PartyLedgerRow(ledgerEntryUid, supplierUid, LedgerEntryType.PaymentReceived, paymentUid, allocation.DocumentNumber, amount,
                Money.Zero(currency), actorUid, instant.Timestamps),
        };
        // Each ledger line gets its own fresh uid.
        rows.AddRange(LedgerRows.For(journal, [.. journal.Lines.Select(_ => ids.NewId())], NumberedDocumentType.SupplierPayment,
            paymentUid, branchUid, deviceOrdinal, instant.OccurredAtUtc, instant.BusinessDay, instant.Timestamps.SystemClockUtc,
            instant.Timestamps.Monotonic, instant.Timestamps.Confidence));
        return rows;
    }

    private PaymentReversalAtVoid? PrepareReversal(Guid paymentUid, string reason, out SupplierPaymentVerdict verdict)
    {
        // A missing series refuses before the payment is read.
        if (!TryNumbering(out var definition, out var numbering))
        {
            verdict = SupplierPaymentVerdict.NoNumberingSeries;
            return null;
        }

        // One read gathers the payment, its allocations, its ledger legs and whether any payment
        // already reverses it. An unknown uid yields empty lists.
        var (original, allocations, postings, reversed) = writer.Read(connection =>
        {
            var found = Read(connection, paymentUid);
            return found is null
                ? (null, [], [], false)
                : (found, AllocationsOf(connection, paymentUid), PostingsOf(connection, paymentUid), IsReversed(connection, paymentUid));
        });
        if (original is null)
        {
            verdict = SupplierPaymentVerdict.UnknownPayment;
            return null;
        }

        // A reversing payment cannot itself be voided, and a payment that some row already
        // reverses cannot be voided twice.
        if (original.ReversesUid is not null || reversed)
        {
            verdict = SupplierPaymentVerdict.AlreadyVoided;
            return null;
        }

        verdict = SupplierPaymentVerdict.Recorded;
        // The reversal's uid is fixed here, while its number is allocated only when Rows runs
        // inside the write.
        return new PaymentReversalAtVoid(this, original, allocations, postings, definition, numbering, reason, ids.NewId());
    }

    private List<FinalisationRow> MoneyRows(
        PaymentRecord payment, IReadOnlyList<PaymentAllocation> lines, FinancialAccount account, Guid? sessionUid,
        DocumentTimestamps timestamps, DateOnly businessDay)
    {
        // Shared by the payment row and the party ledger row so each names the other's entry.
        var ledgerEntryUid = ids.NewId();
        // A cash movement uid exists only when a drawer session was found.
        var cashUid = sessionUid is null ? (Guid?)null : ids.NewId();
        // The postings are built from the payment amount and the account it leaves.
        var journal = PurchasePostings.Payment(payment.Amount, LedgerAccountRef.Of(account));
        var rows = new List<FinalisationRow>
        {
            PaymentRow(payment with { CashMovementUid = cashUid, LedgerEntryUid = ledgerEntryUid }, timestamps, businessDay),
        };
        // One allocation row per planned line, all under the payment's uid.
        rows.AddRange(lines.Select(line => AllocationRow(ids.NewId(), payment.Uid, line.BillUid, line.Amount)));
        // The supplier's account is debited by the full amount, with credit zero, as a
        // PaymentReceived entry.
        rows.Add(PartyLedgerRow(ledgerEntryUid, payment.SupplierUid, LedgerEntryType.PaymentReceived, payment.Uid,
            payment.DocumentNumber, payment.Amount, Money.Zero(currency), payment.UserUid, timestamps));
        rows.AddRange(LedgerRows.For(journal, [.. journal.Lines.Select(_ => ids.NewId())], NumberedDocumentType.SupplierPayment,
            payment.Uid, branchUid, deviceOrdinal, timestamps.OccurredAtUtc, businessDay, timestamps.SystemClockUtc,
            timestamps.Monotonic, timestamps.Confidence));
        // A cash row needs the movement uid, the register and the session. Without a register no
        // session is ever found, so no cash row is written.
        if (cashUid is { } cash && registerUid is { } register && sessionUid is { } session)
        {
            rows.Add(CashRow(cash, register, session, CashDirection.Out, payment.Amount, payment.DocumentNumber,
                payment.UserUid, payment.ApproverUid, null, timestamps));
        }

        return rows;
    }

    /// <summary>
    /// A fresh allocator on the given connection means the counter advances inside whichever
    /// transaction that connection holds. The device ordinal is passed to the counter store.
    /// </summary>
    private NumberAllocation Allocate(NumberingSeries numbering, DatastoreConnection connection, DocumentTimestamps timestamps) =>
        new NumberingAllocator(new SqliteNumberingCounterStore(connection, deviceOrdinal))
            .Allocate(numbering, timestamps.OccurredAtUtc, calendar);

    internal bool TryNumbering(out NumberingSeriesDefinition definition, out NumberingSeries numbering)
    {
        // Set on every path so the out parameter is assigned even when no definition resolves.
        numbering = null!;
        // Resolved for this branch and register; the result may still be null despite the
        // suppression.
        definition = NumberingSeriesResolver.Resolve(series, NumberedDocumentType.SupplierPayment, branchUid, registerUid)!;
        // False when no definition resolves or the definition cannot build a series.
        return definition is not null && definition.TryBuild(out numbering, out _);
    }

    /// <summary>The account the money leaves: the one named, or the branch's cash account for the drawer.</summary>
    private FinancialAccount SourceAccount(DatastoreConnection connection, Guid? accountUid, bool fromCashDrawer)
    {
        // Only active accounts are candidates.
        var active = SqliteFinancialAccountStore.ActiveOn(connection);
        // A named account wins. A drawer payment with none named looks for the branch's shipped
        // cash account. A non-drawer payment with none named wants nothing, so it is refused as
        // UnknownAccount.
        var wanted = accountUid ?? (fromCashDrawer ? MoneyAccountKeys.ShippedUid(branchUid, MoneyAccountKeys.Cash) : null);
        // The fallback to any active account with the Cash key applies only to a drawer payment
        // with no account named.
        return active.FirstOrDefault(account => account.Uid == wanted)
            ?? (accountUid is null && fromCashDrawer
                ? active.FirstOrDefault(account => account.SystemKey == MoneyAccountKeys.Cash)
                : null)
            ?? throw new PaymentRefusal(SupplierPaymentVerdict.UnknownAccount);
    }

    /// <summary>
    /// Null when the account covers the amount; its balance when it does not and an overdraft was
    /// allowed. Refuses otherwise, naming what the account holds.
    /// </summary>
    private Money? Shortfall(DatastoreConnection connection, FinancialAccount account, Guid? session, Money amount, bool allowOverdraft)
    {
        // An exact match counts as covered: holding 100 for a payment of 100 returns null.
        var balance = Held(connection, account, session);
        if (balance >= amount)
        {
            return null;
        }

        // Holding 80 for a payment of 100 returns 80 when an overdraft is allowed, and otherwise
        // refuses with ExceedsDrawer carrying 80.
        return allowOverdraft ? balance : throw new PaymentRefusal(SupplierPaymentVerdict.ExceedsDrawer, balance);
    }

    /// <summary>What the account holds; the till's own account, paid from its open drawer, holds what the drawer does, float included.</summary>
    private Money Held(DatastoreConnection connection, FinancialAccount account, Guid? session) =>
        session is { } drawer && account.SystemKey == MoneyAccountKeys.Cash
            ? SqliteSessionTotalsQuery.On(connection, drawer, currency).ExpectedCash
            : Money.FromScaledUnits(SqliteFinancialAccountStore.Net(connection, account), currency);

    /// <summary>
    /// The most recently opened session still open on the register; null without a register or
    /// without an open session.
    /// </summary>
    private static Guid? OpenSession(DatastoreConnection connection, Guid? registerUid) => registerUid is not { } register
        ? null
        : CatalogRead.One(connection,
            "SELECT uid FROM register_session WHERE register_uid = ?1 AND closed_at_utc IS NULL ORDER BY opened_at_utc DESC LIMIT 1;",
            statement => SecurityRowStamp.BindUid(statement, 1, register),
            statement => (Guid?)ProcurementRead.Uid(statement, 0));

    /// <summary>The supplier's bills still owing, oldest first, each with what is still owed on it.</summary>
    private IReadOnlyList<PaymentAllocation> OpenBills(DatastoreConnection connection, Guid supplierUid) =>
        CatalogRead.Many(connection,
            FormattableString.Invariant($"""
                SELECT b.uid, b.total_e4 - (b.amount_paid_e4 + {SqlitePurchaseBillStore.NetAllocated})
                FROM purchase_bill b
                WHERE b.supplier_uid = ?1 AND {SqlitePurchaseBillStore.NotVoided}
                  AND b.total_e4 > b.amount_paid_e4 + {SqlitePurchaseBillStore.NetAllocated}
                ORDER BY b.occurred_at_utc, b.uid;
                """),
            statement => SecurityRowStamp.BindUid(statement, 1, supplierUid),
            statement => new PaymentAllocation(ProcurementRead.Uid(statement, 0),
                Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency)));

    /// <summary>
    /// Walks the bills in the order given, taking from each the smaller of what it owes and what is
    /// left.
    /// </summary>
    private List<PaymentAllocation> OldestFirst(IReadOnlyList<PaymentAllocation> open, Money amount)
    {
        var left = amount;
        var lines = new List<PaymentAllocation>();
        foreach (var bill in open)
        {
            // Stops once the amount is used up, so a zero amount yields no lines.
            if (left.ScaledUnits <= 0)
            {
                break;
            }

            // Bills owing 30 and 50 with 60 to spend take 30, then 30; whatever is left after the
            // last bill stays unallocated.
            var take = bill.Amount < left ? bill.Amount : left;
            lines.Add(new PaymentAllocation(bill.BillUid, take));
            left -= take;
        }

        return lines;
    }

    private List<PaymentAllocation> Exactly(IReadOnlyList<PaymentAllocation> open, IReadOnlyList<PaymentAllocation> asked, Money amount)
    {
        foreach (var line in asked)
        {
            // A line that names no open bill, or carries a zero or negative amount, is refused as
            // not open.
            var bill = open.FirstOrDefault(candidate => candidate.BillUid == line.BillUid);
            if (bill.BillUid != line.BillUid || line.Amount.ScaledUnits <= 0)
            {
                throw new PaymentRefusal(SupplierPaymentVerdict.AllocationNotOpen);
            }

            // Each line is compared with what its bill still owes on its own.
            if (line.Amount > bill.Amount)
            {
                throw new PaymentRefusal(SupplierPaymentVerdict.OverAllocated);
            }
        }

        // Lines of 60 and 50 against a payment of 100 total 110 and are refused. Otherwise a copy
        // of the asked lines is returned unchanged.
        return Sum(asked) > amount ? throw new PaymentRefusal(SupplierPaymentVerdict.OverAllocated) : [.. asked];
    }

    /// <summary>
    /// Subtracts every taken line from its bill and drops bills now fully settled. Owing 50 less 10
    /// taken leaves 40, while owing 30 less 30 drops out.
    /// </summary>
    private static List<PaymentAllocation> Less(IReadOnlyList<PaymentAllocation> open, IReadOnlyList<PaymentAllocation> taken) =>
        [.. open.Select(bill => new PaymentAllocation(bill.BillUid,
                taken.Where(line => line.BillUid == bill.BillUid).Aggregate(bill.Amount, (left, line) => left - line.Amount)))
            .Where(bill => bill.Amount.ScaledUnits > 0)];

    /// <summary>
    /// Starts from zero in the service's currency, so empty input sums to zero.
    /// </summary>
    private Money Sum(IEnumerable<PaymentAllocation> lines) =>
        lines.Aggregate(Money.Zero(currency), (sum, line) => sum + line.Amount);

    /// <summary>
    /// The key is bound as N-format text, matching how PaymentRow stores it. The replayed outcome
    /// reports Available as zero.
    /// </summary>
    private SupplierPaymentOutcome? Replay(Guid clientKey) => writer.Read(connection => CatalogRead.One(connection,
        "SELECT uid, coalesce(document_number, ''), coalesce(amount_e4, 0), coalesce(allocated_e4, 0) FROM supplier_payment WHERE client_key = ?1 LIMIT 1;",
        statement => raw.sqlite3_bind_text(statement, 1, clientKey.ToString("N")),
        statement =>
        {
            var amount = Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency);
            var allocated = Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), currency);
            return (SupplierPaymentOutcome?)new SupplierPaymentOutcome(SupplierPaymentVerdict.Recorded,
                ProcurementRead.Uid(statement, 0), ProcurementRead.Text(statement, 1), amount, allocated, amount - allocated,
                Money.Zero(currency), Replayed: true);
        }));

    /// <summary>
    /// The indices follow PaymentColumns; null when no payment has this uid.
    /// </summary>
    private StoredPayment? Read(DatastoreConnection connection, Guid paymentUid) => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {PaymentColumns} FROM supplier_payment WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, paymentUid),
        statement => new StoredPayment(
            ProcurementRead.Uid(statement, 0),
            ProcurementRead.Text(statement, 1),
            ProcurementRead.Uid(statement, 2),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 3), currency),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 4), currency),
            ProcurementRead.Text(statement, 5),
            CatalogRead.NullableUid(statement, 6),
            CatalogRead.NullableUid(statement, 7),
            CatalogRead.NullableUid(statement, 8),
            raw.sqlite3_column_int(statement, 9) != 0,
            ProcurementRead.Text(statement, 10)));

    /// <summary>
    /// True when any payment row names this payment in reverses_uid.
    /// </summary>
    private static bool IsReversed(DatastoreConnection connection, Guid paymentUid) => CatalogRead.Count(connection,
        "SELECT count(*) FROM supplier_payment WHERE reverses_uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, paymentUid)) > 0;

    /// <summary>
    /// Ordered by uid so a reversal writes its mirrored allocation rows in a stable order.
    /// </summary>
    private IReadOnlyList<PaymentAllocation> AllocationsOf(DatastoreConnection connection, Guid paymentUid) => CatalogRead.Many(connection,
        "SELECT bill_uid, coalesce(amount_e4, 0) FROM supplier_payment_allocation WHERE payment_uid = ?1 ORDER BY uid;",
        statement => SecurityRowStamp.BindUid(statement, 1, paymentUid),
        statement => new PaymentAllocation(ProcurementRead.Uid(statement, 0), Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency)));

    /// <summary>
    /// The ledger legs the payment posted as a supplier payment. A credit-applied document posted
    /// none, so its reversal writes no ledger legs.
    /// </summary>
    private IReadOnlyList<LedgerPosting> PostingsOf(DatastoreConnection connection, Guid paymentUid) => CatalogRead.Many(connection,
        "SELECT account_code, coalesce(debit_e4, 0), coalesce(credit_e4, 0), coalesce(description, ''), account_uid FROM financial_ledger WHERE source_uid = ?1 AND source_type = ?2 ORDER BY uid;",
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, paymentUid);
            raw.sqlite3_bind_int(statement, 2, (int)NumberedDocumentType.SupplierPayment);
        },
        statement => new LedgerPosting(
            raw.sqlite3_column_int(statement, 0),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency),
            Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
            ProcurementRead.Text(statement, 3),
            CatalogRead.NullableUid(statement, 4)));

    /// <summary>
    /// The register and session the original cash left from; null when no movement row has this
    /// uid.
    /// </summary>
    private static (Guid Register, Guid Session)? CashOf(DatastoreConnection connection, Guid cashMovementUid) => CatalogRead.One(connection,
        "SELECT register_uid, session_uid FROM cash_movement WHERE uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, cashMovementUid),
        statement => ((Guid, Guid)?)(ProcurementRead.Uid(statement, 0), ProcurementRead.Uid(statement, 1)));

    /// <summary>The payment's oplog entry and upstream item, and its operation completed with it.</summary>
    private void Complete(DatastoreConnection connection, OpenOperation operation, Guid documentUid, DateTimeOffset occurredAt)
    {
        // The oplog entry and outbox item are written before the operation is marked complete, all
        // on the transaction's connection.
        Queue(connection, documentUid, operation.Key, occurredAt);
        new SqliteOperationStore(connection).RecordResolution(operation.Complete(documentUid, occurredAt));
    }

    /// <summary>The payment's oplog entry and upstream item, on the write's connection.</summary>
    private void Queue(DatastoreConnection connection, Guid documentUid, OperationKey key, DateTimeOffset occurredAt)
    {
        // The oplog append yields the coordinate that the upstream item carries.
        var appended = oplog.Append(connection, OplogEntityKind.SupplierPayment, documentUid, key, occurredAt);
        // The outbox time is in microseconds, taken as milliseconds times 1000.
        new OutboxRepository(connection).Enqueue(
            ids.NewId(), OutboxKind.LanUpstream,
            LanUpstreamItem.Encode(new LanUpstreamItem(appended.Coordinate, OplogEntityKind.SupplierPayment, documentUid)),
            deviceOrdinal, occurredAt.ToUnixTimeMilliseconds() * 1000);
    }

    private static T InTransaction<T>(DatastoreConnection connection, Func<T> work)
    {
        // IMMEDIATE takes the write lock at the start, so the reads and checks inside see no other
        // writer's changes before COMMIT.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var result = work();
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            // Every failure, refusals included, rolls back before being rethrown to the caller.
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }

    /// <summary>
    /// The 26 bindings below must follow this column order exactly.
    /// </summary>
    private FinalisationRow PaymentRow(PaymentRecord payment, DocumentTimestamps timestamps, DateOnly businessDay) => new(
        """
        INSERT INTO supplier_payment (
          uid, document_number, series_uid, business_number, supplier_uid, branch_uid, amount_e4, allocated_e4,
          method_name, account_uid, reference, note, cash_movement_uid, ledger_entry_uid, reverses_uid, void_reason,
          user_uid, approver_uid, occurred_at_utc, business_day, sys_clock_utc, time_confidence, device_ordinal,
          operation_uid, client_key, credit_applied)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22, ?23, ?24, ?25, ?26);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, payment.Uid);
            raw.sqlite3_bind_text(statement, 2, payment.DocumentNumber);
            SecurityRowStamp.BindUid(statement, 3, payment.SeriesUid);
            raw.sqlite3_bind_int64(statement, 4, payment.BusinessNumber);
            SecurityRowStamp.BindUid(statement, 5, payment.SupplierUid);
            SecurityRowStamp.BindUid(statement, 6, branchUid);
            raw.sqlite3_bind_int64(statement, 7, payment.Amount.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 8, payment.Allocated.ScaledUnits);
            // A null method, reference or note is stored as empty text rather than NULL.
            raw.sqlite3_bind_text(statement, 9, payment.MethodName ?? string.Empty);
            CatalogRead.BindNullableUid(statement, 10, payment.AccountUid);
            raw.sqlite3_bind_text(statement, 11, payment.Reference ?? string.Empty);
            raw.sqlite3_bind_text(statement, 12, payment.Note ?? string.Empty);
            CatalogRead.BindNullableUid(statement, 13, payment.CashMovementUid);
            CatalogRead.BindNullableUid(statement, 14, payment.LedgerEntryUid);
            CatalogRead.BindNullableUid(statement, 15, payment.ReversesUid);
            // Only reversals carry a void reason; ordinary payments store NULL.
            if (payment.VoidReason is { } reason)
            {
                raw.sqlite3_bind_text(statement, 16, reason);
            }
            else
            {
                raw.sqlite3_bind_null(statement, 16);
            }

            SecurityRowStamp.BindUid(statement, 17, payment.UserUid);
            CatalogRead.BindNullableUid(statement, 18, payment.ApproverUid);
            // The payment's time is kept in seconds, as the payment reads take it.
            raw.sqlite3_bind_int64(statement, 19, timestamps.OccurredAtUtc.ToUnixTimeSeconds());
            raw.sqlite3_bind_int(statement, 20, businessDay.DayNumber);
            raw.sqlite3_bind_int64(statement, 21, SecurityRowStamp.ToMicroseconds(timestamps.SystemClockUtc));
            raw.sqlite3_bind_int(statement, 22, (int)timestamps.Confidence);
            raw.sqlite3_bind_int(statement, 23, deviceOrdinal);
            CatalogRead.BindNullableUid(statement, 24, payment.OperationUid);
            // Null and empty keys are stored as NULL, so Replay never matches them; real keys use
            // the same N format Replay binds.
            if (payment.ClientKey is { } key && key != Guid.Empty)
            {
                raw.sqlite3_bind_text(statement, 25, key.ToString("N"));
            }
            else
            {
                raw.sqlite3_bind_null(statement, 25);
            }

            raw.sqlite3_bind_int(statement, 26, payment.CreditApplied ? 1 : 0);
        });

    /// <summary>
    /// Reversals reuse this with their own uid and the original's positive amounts.
    /// </summary>
    private static FinalisationRow AllocationRow(Guid uid, Guid paymentUid, Guid billUid, Money amount) => new(
        "INSERT INTO supplier_payment_allocation (uid, payment_uid, bill_uid, amount_e4) VALUES (?1, ?2, ?3, ?4);",
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            SecurityRowStamp.BindUid(statement, 2, paymentUid);
            SecurityRowStamp.BindUid(statement, 3, billUid);
            raw.sqlite3_bind_int64(statement, 4, amount.ScaledUnits);
        });

    /// <summary>
    /// Both the document number and the description columns receive the document number.
    /// </summary>
    private FinalisationRow PartyLedgerRow(
        Guid uid, Guid supplierUid, LedgerEntryType entryType, Guid documentUid, string documentNumber, Money debit, Money credit,
        Guid userUid, DocumentTimestamps timestamps) => new(
        """
        INSERT INTO party_ledger (
          uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
          description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
          sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            // Every row from here is a supplier entry about a supplier payment document, whatever
            // entry type is passed.
            raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Supplier);
            SecurityRowStamp.BindUid(statement, 3, supplierUid);
            raw.sqlite3_bind_int(statement, 4, (int)entryType);
            raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.SupplierPayment);
            SecurityRowStamp.BindUid(statement, 6, documentUid);
            raw.sqlite3_bind_text(statement, 7, documentNumber);
            raw.sqlite3_bind_text(statement, 8, documentNumber);
            raw.sqlite3_bind_int64(statement, 9, debit.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 10, credit.ScaledUnits);
            SecurityRowStamp.BindUid(statement, 11, branchUid);
            SecurityRowStamp.BindUid(statement, 12, userUid);
            // The stamp fills the device and time columns from position 13 onward.
            stamp.BindDeviceAndTime(statement, 13, timestamps);
        });

    /// <summary>
    /// The reason is fixed text and the note holds the payment's document number.
    /// </summary>
    private FinalisationRow CashRow(
        Guid uid, Guid register, Guid session, CashDirection direction, Money amount, string documentNumber, Guid userUid,
        Guid? approverUid, Guid? reversesUid, DocumentTimestamps timestamps) => new(
        """
        INSERT INTO cash_movement (uid, branch_uid, register_uid, session_uid, direction, amount_e4, reason, note, user_uid,
          approver_uid, reverses_uid, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, uid);
            SecurityRowStamp.BindUid(statement, 2, branchUid);
            SecurityRowStamp.BindUid(statement, 3, register);
            SecurityRowStamp.BindUid(statement, 4, session);
            raw.sqlite3_bind_int(statement, 5, (int)direction);
            raw.sqlite3_bind_int64(statement, 6, amount.ScaledUnits);
            raw.sqlite3_bind_text(statement, 7, "supplier payment");
            raw.sqlite3_bind_text(statement, 8, documentNumber);
            SecurityRowStamp.BindUid(statement, 9, userUid);
            CatalogRead.BindNullableUid(statement, 10, approverUid);
            CatalogRead.BindNullableUid(statement, 11, reversesUid);
            // The stamp fills the device and time columns from position 12 onward.
            stamp.BindDeviceAndTime(statement, 12, timestamps);
        });

    /// <summary>One <c>supplier_payment</c> row as it is written.</summary>
    internal sealed record PaymentRecord(
        Guid Uid, string DocumentNumber, Guid SeriesUid, long BusinessNumber, Guid SupplierUid, Money Amount, Money Allocated,
        string MethodName, Guid? AccountUid, string Reference, string? Note, Guid? CashMovementUid, Guid? LedgerEntryUid,
        Guid? ReversesUid, string? VoidReason, Guid UserUid, Guid? ApproverUid, Guid? OperationUid, Guid? ClientKey,
        bool CreditApplied);

    /// <summary>A stored payment, as far as voiding it needs.</summary>
    internal sealed record StoredPayment(
        Guid Uid, string DocumentNumber, Guid SupplierUid, Money Amount, Money Allocated, string MethodName,
        Guid? AccountUid, Guid? CashMovementUid, Guid? ReversesUid, bool CreditApplied, string Reference);

    /// <summary>A refusal met inside the payment's write; nothing it built lands.</summary>
    private sealed class PaymentRefusal(SupplierPaymentVerdict verdict, Money? available = null) : Exception
    {
        /// <summary>
        /// The verdict that becomes the refused outcome.
        /// </summary>
        public SupplierPaymentVerdict Verdict { get; } = verdict;

        /// <summary>
        /// Set for ExceedsDrawer to the account's balance; null for every other refusal here.
        /// </summary>
        public Money? Available { get; } = available;
    }

    /// <summary>
    /// A payment taken as a bill is saved: checked beforehand, written inside the bill's own transaction
    /// against that bill. <see cref="Refused"/> is set when it cannot be taken.
    /// </summary>
    internal sealed class PaymentAtSave
    {
        /// <summary>
        /// Gives access to the service's currency, numbering, queueing and row builders at write
        /// time.
        /// </summary>
        private readonly SupplierPaymentService owner;

        internal PaymentAtSave(SupplierPaymentService owner, SupplierPaymentVerdict? refused)
        {
            this.owner = owner;
            Refused = refused;
            // A refused instance reports zero allocated; accepted instances override this through
            // init.
            Allocated = Money.Zero(owner.currency);
        }

        internal SupplierPaymentVerdict? Refused { get; }

        internal Guid PaymentUid { get; init; }

        internal Money Allocated { get; init; }

        internal Money? OverdrawnFrom { get; init; }

        internal Money? Available { get; init; }

        /// <summary>
        /// Left null on refused instances; Rows is only meaningful when Refused is null.
        /// </summary>
        internal NumberingSeries Numbering { get; init; } = null!;

        internal PaymentRecord Draft { get; init; } = null!;

        internal FinancialAccount Account { get; init; } = null!;

        internal bool FromCashDrawer { get; init; }

        /// <summary>The payment's rows against the bill, numbered on the bill's connection.</summary>
        internal IReadOnlyList<FinalisationRow> Rows(
            DatastoreConnection connection, StockMovementInstant instant, Guid actorUid, Guid billUid, out string documentNumber)
        {
            // The session is looked up again on the bill's connection at write time, not taken
            // from the earlier check.
            var session = FromCashDrawer ? OpenSession(connection, owner.registerUid) : null;
            // The number is allocated on the bill's connection, so it commits or rolls back with
            // the bill.
            var allocation = owner.Allocate(Numbering, connection, instant.Timestamps);
            documentNumber = allocation.DocumentNumber;
            // The payment is a document of its own beside the bill, and travels as one.
            owner.Queue(connection, PaymentUid, OperationKey.None, instant.OccurredAtUtc);
            // The draft's placeholders are filled here, and the whole Allocated amount goes
            // against the one bill being saved.
            return owner.MoneyRows(
                Draft with { Uid = PaymentUid, DocumentNumber = allocation.DocumentNumber, BusinessNumber = allocation.Number, UserUid = actorUid },
                [new PaymentAllocation(billUid, Allocated)], Account, session, instant.Timestamps, instant.BusinessDay);
        }
    }

    /// <summary>
    /// The reversing payment that undoes a stored one: the same amount against the same bills, the
    /// supplier's account entry given back, the ledger legs mirrored and any drawer cash put back.
    /// </summary>
    internal sealed class PaymentReversalAtVoid
    {
        /// <summary>
        /// The reversal keeps everything PrepareReversal read, so Rows can build it on another
        /// connection later.
        /// </summary>
        private readonly SupplierPaymentService owner;
        private readonly StoredPayment original;
        private readonly IReadOnlyList<PaymentAllocation> allocations;
        private readonly IReadOnlyList<LedgerPosting> postings;
        private readonly NumberingSeriesDefinition definition;
        private readonly NumberingSeries numbering;
        private readonly string reason;

        internal PaymentReversalAtVoid(
            SupplierPaymentService owner, StoredPayment original, IReadOnlyList<PaymentAllocation> allocations,
            IReadOnlyList<LedgerPosting> postings, NumberingSeriesDefinition definition, NumberingSeries numbering, string reason,
            Guid reversalUid)
        {
            this.owner = owner;
            this.original = original;
            this.allocations = allocations;
            this.postings = postings;
            this.definition = definition;
            this.numbering = numbering;
            this.reason = reason;
            ReversalUid = reversalUid;
        }

        internal Guid ReversalUid { get; }

        /// <summary>
        /// Empty until Rows runs and allocates the reversal's number.
        /// </summary>
        internal string DocumentNumber { get; private set; } = string.Empty;

        internal IReadOnlyList<FinalisationRow> Rows(
            DatastoreConnection connection, StockMovementInstant instant, Guid actorUid, DocumentOperation? operation)
        {
            var timestamps = instant.Timestamps;
            // Allocated on the caller's connection, inside the void's or the sale's transaction.
            var allocation = owner.Allocate(numbering, connection, timestamps);
            DocumentNumber = allocation.DocumentNumber;
            // A credit-applied original wrote no party ledger entry, so there is nothing to give
            // back.
            Guid? ledgerEntryUid = original.CreditApplied ? null : owner.ids.NewId();
            Guid? cashUid = null;
            (Guid Register, Guid Session)? drawer = null;
            // Cash goes back only when the original moved drawer cash and its movement row can
            // still be found.
            if (original.CashMovementUid is { } originalCash && CashOf(connection, originalCash) is { } was)
            {
                // The cash goes back into the drawer's open session, or the one it left when none is open.
                drawer = (was.Register, OpenSession(connection, was.Register) ?? was.Session);
                cashUid = owner.ids.NewId();
            }

            // The reversal carries the original's amount, allocation, method, account and
            // reference, and names the original in reverses_uid along with the void reason. It has
            // no approver, note or client key.
            var rows = new List<FinalisationRow>
            {
                owner.PaymentRow(new PaymentRecord(
                    ReversalUid, allocation.DocumentNumber, definition.Uid, allocation.Number, original.SupplierUid, original.Amount,
                    original.Allocated, original.MethodName, original.AccountUid, original.Reference, null, cashUid, ledgerEntryUid,
                    original.Uid, reason, actorUid, null, operation?.Key.Value, null, original.CreditApplied),
                    timestamps, instant.BusinessDay),
            };
            // Mirrors each original allocation line with the same amount under the reversal's uid.
            rows.AddRange(allocations.Select(line => AllocationRow(owner.ids.NewId(), ReversalUid, line.BillUid, line.Amount)));
            if (ledgerEntryUid is { } entry)
            {
                // The opposite of the original's debit: a CreditNote that credits the supplier
                // with the full amount.
                rows.Add(owner.PartyLedgerRow(entry, original.SupplierUid, LedgerEntryType.CreditNote, ReversalUid,
                    allocation.DocumentNumber, Money.Zero(owner.currency), original.Amount, actorUid, timestamps));
            }

            // Legs are mirrored only when the original posted some.
            if (postings.Count > 0)
            {
                var journal = PurchasePostings.Reversal(new LedgerJournal(postings), "supplier payment void");
                rows.AddRange(LedgerRows.For(journal, [.. journal.Lines.Select(_ => owner.ids.NewId())],
                    NumberedDocumentType.SupplierPayment, ReversalUid, owner.branchUid, owner.deviceOrdinal,
                    timestamps.OccurredAtUtc, instant.BusinessDay, timestamps.SystemClockUtc, timestamps.Monotonic, timestamps.Confidence));
            }

            if (cashUid is { } cash && drawer is { } into)
            {
                // The cash comes in for the full amount, and the row names the original movement
                // as the one it reverses.
                rows.Add(owner.CashRow(cash, into.Register, into.Session, CashDirection.In, original.Amount, allocation.DocumentNumber,
                    actorUid, null, original.CashMovementUid, timestamps));
            }

            return rows;
        }
    }
}
