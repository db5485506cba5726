/*
 * Records staff-pay documents and their effects, one SQLite transaction per request. Each public
 * method first checks what needs no database: amounts, currency, reason and numbering series. It
 * then hands a closure to Run, which takes one clock reading into a Moment, opens BEGIN IMMEDIATE
 * on the writer thread and commits only an Applied outcome. Inside, a request key already used
 * returns the earlier document, and balances, loans and the paying account are read again under
 * the lock. The document row, its staff_pay_line balance moves, its staff_loan_line loan moves and
 * its ledger legs are then inserted together, and numbered documents take their number inside the
 * same transaction.
 */
using System.Globalization;
using SQLitePCL;
using TalroVia.Application.Finance;
using TalroVia.Application.Numbering;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// The staff-pay documents: payslips (<c>payslip</c>, <c>payslip_line</c>, <c>payslip_day</c>), payments
/// (<c>staff_payment</c>), advances (<c>staff_advance</c>), loans (<c>staff_loan</c>, <c>staff_loan_line</c>,
/// <c>staff_loan_instalment</c>), repayments, write-offs and opening balances (<c>staff_pay_entry</c>), voids
/// (<c>payslip_void</c>) and final pay (<c>staff_final_pay</c>). Each document lands with its balance moves
/// (<c>staff_pay_line</c>) and its ledger legs (<c>financial_ledger</c>) in one transaction; the balances and
/// the paying account are read again under the write lock, so the figures a document is written with are the
/// ones it is checked against.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class SqlitePayDocumentStore : IPayDocumentStore
{
    /// <summary>
    /// Values stored in staff_pay_entry.kind. EnterOpening's count query writes 4 literally, so a
    /// change to EntryOpening must reach that SQL as well.
    /// </summary>
    private const int EntryRepayment = 1;
    private const int EntryAdvanceWriteOff = 2;
    private const int EntryLoanWriteOff = 3;
    private const int EntryOpening = 4;

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Numbering series are resolved from this store before a write is queued, outside the
    /// transaction.
    /// </summary>
    private readonly INumberingSeriesStore series;
    private readonly IIdGenerator ids;
    /// <summary>
    /// Called once per write in Run, so each document takes the calendar in force when it is made.
    /// </summary>
    private readonly Func<BusinessDayCalendar> calendar;
    /// <summary>
    /// Every amount accepted must carry this currency, and balances and loans are read back in it.
    /// </summary>
    private readonly Currency currency;
    private readonly Guid branchUid;
    /// <summary>
    /// Checked and settled inside the payslip transaction, and asked again when a payslip is
    /// voided.
    /// </summary>
    private readonly IPayCommissionSettlement commission;
    /// <summary>
    /// This one stamp supplies both the clock reading Run takes and the device ordinal written on
    /// ledger rows and numbering counters.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    /// <summary>
    /// Only reference arguments are checked; currency, branch uid and device ordinal are taken as
    /// given.
    /// </summary>
    public SqlitePayDocumentStore(DatastoreWriter writer, INumberingSeriesStore series, IIdGenerator ids, IClock clock,
        Func<TimeConfidence> confidence, Func<BusinessDayCalendar> calendar, Currency currency, Guid branchUid,
        int deviceOrdinal, IPayCommissionSettlement settlement)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(settlement);
        this.writer = writer;
        this.series = series;
        this.ids = ids;
        this.calendar = calendar;
        this.currency = currency;
        this.branchUid = branchUid;
        commission = settlement;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public PayOutcome MakePayslip(PayslipWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Looked up before the transaction. The payment series is looked up only when an account
        // is given.
        var payslipSeries = Series(NumberedDocumentType.Payslip);
        var paymentSeries = write.Account is null ? null : Series(NumberedDocumentType.StaffPayment);
        // A missing payment series is not refused here: WritePayslip refuses it later, and only
        // when the settlement pays something now.
        if (payslipSeries is null)
        {
            return PayOutcome.Refused(PayVerdict.NoNumberingSeries);
        }

        return Run((connection, moment) =>
        {
            // The true flag asks for the number too, so a repeated request gets the earlier
            // payslip's uid and number back.
            if (PayDb.Earlier(connection, "payslip", write.Request.RequestUid, true) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid, earlier.Number);
            }

            return WritePayslip(connection, moment, write, write.Request.PayNow, payslipSeries, paymentSeries);
        });
    }

    /// <inheritdoc />
    public PayOutcome PayOwed(PayOwedWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // Zero, negative or foreign-currency amounts are refused before any transaction opens.
        if (!Positive(request.Amount) || request.Amount.Currency != currency)
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        if (Series(NumberedDocumentType.StaffPayment) is not { } paymentSeries)
        {
            return PayOutcome.Refused(PayVerdict.NoNumberingSeries);
        }

        return Run((connection, moment) =>
        {
            // The payment is both the document and the payment here, so a replay fills both pairs
            // of outcome slots with it.
            if (PayDb.Earlier(connection, "staff_payment", request.RequestUid, true) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid, earlier.Number, earlier.Uid, earlier.Number);
            }

            // Checked under the write lock, so the account cannot be drawn down by another write
            // between this check and the payment.
            if (FundsRefusal(connection, write.Account, request.Amount) is { } refused)
            {
                return PayOutcome.Refused(refused);
            }

            var before = BalancesOf(connection, request.StaffUid);
            // A negative owed balance counts as zero, so the split sees nothing owed.
            var owed = Positive(before.Owed) ? before.Owed : Money.Zero(currency);
            // The amount is split into the part that clears owed pay and the part that becomes an
            // advance. WritePayment records both parts on the row and as balance moves.
            var (towardOwed, becameAdvance) = PaySettlements.SplitPayment(request.Amount, owed);
            // Not linked to a payslip; the request key is stored so a repeat of this call is found
            // as a replay.
            var payment = WritePayment(connection, moment, paymentSeries, request.StaffUid, write.StaffName, write.Account,
                write.ActorUid, null, request.Amount, towardOwed, becameAdvance, request.RequestUid);
            // Balances are read again in the same transaction, so the outcome shows this payment's
            // effect alone.
            return new PayOutcome(PayVerdict.Applied, payment.Uid, payment.Number, payment.Uid, payment.Number,
                Balances: BalancesOf(connection, request.StaffUid), BalancesBefore: before);
        });
    }

    /// <inheritdoc />
    public PayOutcome GiveAdvance(AdvanceWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // Lend does the amount, series, replay and funds checks and allocates the number. The
        // closure only writes the advance row, its balance move and its ledger legs.
        return Lend(request.StaffUid, request.Amount, write.Account, request.RequestUid, NumberedDocumentType.StaffAdvance,
            (connection, moment, uid, numbered) =>
            {
                PayDb.Run(connection, """
                    INSERT INTO staff_advance (uid, account_name, account_uid, amount_e4, business_day, business_number,
                      document_number, given_by_uid, note, occurred_at_utc, staff_name, staff_uid, request_key)
                    VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13);
                    """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, uid);
                        raw.sqlite3_bind_text(statement, 2, write.Account.Name);
                        SecurityRowStamp.BindUid(statement, 3, write.Account.Uid);
                        raw.sqlite3_bind_int64(statement, 4, request.Amount.ScaledUnits);
                        StaffPayColumns.BindDay(statement, 5, moment.BusinessDay);
                        raw.sqlite3_bind_int64(statement, 6, numbered.Number);
                        raw.sqlite3_bind_text(statement, 7, numbered.DocumentNumber);
                        SecurityRowStamp.BindUid(statement, 8, write.ActorUid);
                        raw.sqlite3_bind_text(statement, 9, (request.Note ?? string.Empty).Trim());
                        raw.sqlite3_bind_int64(statement, 10, moment.Seconds);
                        raw.sqlite3_bind_text(statement, 11, write.StaffName);
                        SecurityRowStamp.BindUid(statement, 12, request.StaffUid);
                        StaffPayColumns.BindRequestKey(statement, 13, request.RequestUid);
                    });
                // An advance raises only the advance balance; the owed and loan moves are zero.
                Line(connection, moment, request.StaffUid, PayEntryType.AdvanceGiven, PayLineDocument.Advance, uid,
                    request.Amount.ScaledUnits, 0, request.Amount.ScaledUnits, 0, write.Account.Name, write.ActorUid);
                // Posted under the advance's numbered document type and the advance's own uid.
                Post(connection, moment, StaffPayPostings.Advance(write.StaffName, LedgerAccountRef.Of(write.Account), request.Amount),
                    (int)NumberedDocumentType.StaffAdvance, uid);
            }, "staff_advance");
    }

    /// <inheritdoc />
    public PayOutcome GiveLoan(LoanWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // The instalment may be zero but not negative; the loan amount itself is checked in Lend.
        if (request.Instalment.IsNegative || request.Instalment.Currency != currency)
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        return Lend(request.StaffUid, request.Amount, write.Account, request.RequestUid, NumberedDocumentType.StaffLoan,
            (connection, moment, uid, numbered) =>
            {
                PayDb.Run(connection, """
                    INSERT INTO staff_loan (uid, account_name, account_uid, amount_e4, business_day, business_number, document_number,
                      given_by_uid, instalment_e4, note, occurred_at_utc, staff_name, staff_uid, starts_on, request_key)
                    VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15);
                    """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, uid);
                        raw.sqlite3_bind_text(statement, 2, write.Account.Name);
                        SecurityRowStamp.BindUid(statement, 3, write.Account.Uid);
                        raw.sqlite3_bind_int64(statement, 4, request.Amount.ScaledUnits);
                        StaffPayColumns.BindDay(statement, 5, moment.BusinessDay);
                        raw.sqlite3_bind_int64(statement, 6, numbered.Number);
                        raw.sqlite3_bind_text(statement, 7, numbered.DocumentNumber);
                        SecurityRowStamp.BindUid(statement, 8, write.ActorUid);
                        raw.sqlite3_bind_int64(statement, 9, request.Instalment.ScaledUnits);
                        raw.sqlite3_bind_text(statement, 10, (request.Note ?? string.Empty).Trim());
                        raw.sqlite3_bind_int64(statement, 11, moment.Seconds);
                        raw.sqlite3_bind_text(statement, 12, write.StaffName);
                        SecurityRowStamp.BindUid(statement, 13, request.StaffUid);
                        StaffPayColumns.BindDay(statement, 14, request.StartsOn);
                        StaffPayColumns.BindRequestKey(statement, 15, request.RequestUid);
                    });
                // A new loan uses its own uid as the loan uid. Its first loan line of +amount is
                // the base later instalments, repayments and write-offs are taken from.
                LoanLine(connection, request.StaffUid, uid, request.Amount.ScaledUnits, uid);
                // A loan raises only the loan balance.
                Line(connection, moment, request.StaffUid, PayEntryType.LoanGiven, PayLineDocument.Loan, uid,
                    request.Amount.ScaledUnits, 0, 0, request.Amount.ScaledUnits, write.Account.Name, write.ActorUid);
                Post(connection, moment, StaffPayPostings.Loan(write.StaffName, LedgerAccountRef.Of(write.Account), request.Amount),
                    (int)NumberedDocumentType.StaffLoan, uid);
            }, "staff_loan");
    }

    /// <inheritdoc />
    public PayOutcome RepayLoan(RepaymentWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // Same amount rule as PayOwed: positive and in the store's currency.
        if (!Positive(request.Amount) || request.Amount.Currency != currency)
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        return Run((connection, moment) =>
        {
            // The false flag: entries carry no number, so a replay returns only the uid.
            if (PayDb.Earlier(connection, "staff_pay_entry", request.RequestUid, false) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid);
            }

            // A repayment brings money in, so the account only has to be active; there is no funds
            // check.
            if (UsableAccount(connection, write.Account.Uid) is null)
            {
                return PayOutcome.Refused(PayVerdict.UnknownAccount);
            }

            var before = BalancesOf(connection, request.StaffUid);
            // Two totals must both cover the repayment: the outstanding loans' total and the loan
            // balance from the pay lines. With loans of 300 and 200 outstanding and a loan balance
            // of 500, 500 is accepted and 501 refused.
            var loans = PayDb.OutstandingLoans(connection, request.StaffUid, currency);
            var outstanding = LoanAllocations.Outstanding(loans, currency);
            if (!Positive(outstanding) || !Positive(before.Loan))
            {
                return PayOutcome.Refused(PayVerdict.NothingOwed);
            }

            if (request.Amount > outstanding || request.Amount > before.Loan)
            {
                return PayOutcome.Refused(PayVerdict.ExceedsOutstanding);
            }

            var uid = ids.NewId();
            // Entry kind 1. The amount goes into both the amount and loan columns, with owed,
            // advance and instalment at zero.
            Entry(connection, moment, uid, request.StaffUid, write.StaffName, write.ActorUid, EntryRepayment,
                request.Amount.ScaledUnits, 0, 0, request.Amount.ScaledUnits, 0, write.Account, request.Note, request.RequestUid);
            // The repayment is spread over the loans oldest first, and each share is written as a
            // negative move under the entry's uid.
            foreach (var share in LoanAllocations.OldestFirst(loans, request.Amount))
            {
                LoanLine(connection, request.StaffUid, share.LoanUid, -share.Amount.ScaledUnits, uid);
            }

            // The document type here is the ledger source number for repayments rather than a
            // PayLineDocument, so the int overload of Line takes it.
            Line(connection, moment, request.StaffUid, PayEntryType.LoanRepaid, LedgerSourceTypes.LoanRepayment, uid,
                request.Amount.ScaledUnits, 0, 0, -request.Amount.ScaledUnits, write.Account.Name, write.ActorUid);
            Post(connection, moment, StaffPayPostings.LoanRepayment(write.StaffName, LedgerAccountRef.Of(write.Account), request.Amount),
                LedgerSourceTypes.LoanRepayment, uid);
            return new PayOutcome(PayVerdict.Applied, uid, Balances: BalancesOf(connection, request.StaffUid), BalancesBefore: before);
        });
    }

    /// <inheritdoc />
    public PayOutcome ChangeInstalment(InstalmentWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // Same rule as for a new loan: zero is allowed and negative is refused.
        if (request.Instalment.IsNegative || request.Instalment.Currency != currency)
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        return Run((connection, moment) =>
        {
            if (PayDb.Earlier(connection, "staff_loan_instalment", request.RequestUid, false) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid);
            }

            var before = BalancesOf(connection, request.StaffUid);
            // Only outstanding loans are searched, so a loan repaid in full is refused as unknown.
            var loan = PayDb.OutstandingLoans(connection, request.StaffUid, currency)
                .FirstOrDefault(standing => standing.LoanUid == request.LoanUid);
            if (loan is null)
            {
                return PayOutcome.Refused(PayVerdict.UnknownLoan);
            }

            // Setting the instalment the loan already has is refused, so nothing is written.
            if (request.Instalment == loan.Instalment)
            {
                return PayOutcome.Refused(PayVerdict.NoChange);
            }

            var uid = ids.NewId();
            // The loan's next revision: with revisions 1 and 2 stored this is 3, and a loan whose
            // instalment was never changed gets 1.
            var revision = PayDb.Scalar(connection, "SELECT coalesce(max(revision), 0) FROM staff_loan_instalment WHERE loan_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, request.LoanUid)) + 1;
            PayDb.Run(connection, """
                INSERT INTO staff_loan_instalment (uid, loan_uid, revision, instalment_e4, set_by_uid, request_key, occurred_at_utc, business_day)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    SecurityRowStamp.BindUid(statement, 2, request.LoanUid);
                    raw.sqlite3_bind_int64(statement, 3, revision);
                    raw.sqlite3_bind_int64(statement, 4, request.Instalment.ScaledUnits);
                    SecurityRowStamp.BindUid(statement, 5, write.ActorUid);
                    StaffPayColumns.BindRequestKey(statement, 6, request.RequestUid);
                    raw.sqlite3_bind_int64(statement, 7, moment.Seconds);
                    StaffPayColumns.BindDay(statement, 8, moment.BusinessDay);
                });
            // Nothing moves a balance, so the balances before stand as the balances after. The
            // outcome carries the loan's document number.
            return new PayOutcome(PayVerdict.Applied, uid, loan.DocumentNumber, Balances: before, BalancesBefore: before);
        });
    }

    /// <inheritdoc />
    public PayOutcome WriteOff(WriteOffWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // The reason is trimmed first, so one made only of spaces is refused as missing.
        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return PayOutcome.Refused(PayVerdict.ReasonRequired);
        }

        if (!Positive(request.Amount) || request.Amount.Currency != currency)
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        return Run((connection, moment) =>
        {
            if (PayDb.Earlier(connection, "staff_pay_entry", request.RequestUid, false) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid);
            }

            var before = BalancesOf(connection, request.StaffUid);
            // The kind picks the balance: a loan write-off is checked against the loan balance,
            // anything else against the advance balance.
            var held = request.Kind == WriteOffKind.Loan ? before.Loan : before.Advance;
            if (!Positive(held))
            {
                return PayOutcome.Refused(PayVerdict.NothingOwed);
            }

            if (request.Amount > held)
            {
                return PayOutcome.Refused(PayVerdict.ExceedsOutstanding);
            }

            // The request key goes onto the entry so a repeat is found as a replay.
            var uid = WriteOffEntry(connection, moment, request.StaffUid, write.StaffName, write.ActorUid,
                request.Kind == WriteOffKind.Loan, request.Amount, reason, request.RequestUid);
            // Null means the outstanding loans could not carry the amount even though the loan
            // balance could. This is reported as exceeding the outstanding amount, and nothing is
            // committed.
            return uid is null
                ? PayOutcome.Refused(PayVerdict.ExceedsOutstanding)
                : new PayOutcome(PayVerdict.Applied, uid.Value, Balances: BalancesOf(connection, request.StaffUid), BalancesBefore: before);
        });
    }

    /// <inheritdoc />
    public PayOutcome EnterOpening(OpeningWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // All four amounts must be non-negative and in the store's currency, and the instalment
        // may not exceed the opening loan.
        Money[] amounts = [request.Owed, request.Advance, request.Loan, request.Instalment];
        if (amounts.Any(amount => amount.IsNegative || amount.Currency != currency) || request.Instalment > request.Loan)
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        // An instalment alone, with no balance behind it, is refused.
        if (request.Owed.IsZero && request.Advance.IsZero && request.Loan.IsZero)
        {
            return PayOutcome.Refused(PayVerdict.NothingToEnter);
        }

        return Run((connection, moment) =>
        {
            if (PayDb.Earlier(connection, "staff_pay_entry", request.RequestUid, false) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid);
            }

            // The literal 4 is EntryOpening. A worker can have one opening entry; a second is
            // refused even when its figures differ.
            if (PayDb.Scalar(connection, "SELECT count(*) FROM staff_pay_entry WHERE staff_uid = ?1 AND kind = 4;",
                    statement => SecurityRowStamp.BindUid(statement, 1, request.StaffUid)) > 0)
            {
                return PayOutcome.Refused(PayVerdict.OpeningAlreadyEntered);
            }

            var before = BalancesOf(connection, request.StaffUid);
            var uid = ids.NewId();
            // The amount is the three balances added together: owed 100, advance 50 and loan 200
            // make 350, in scaled units.
            var total = request.Owed.ScaledUnits + request.Advance.ScaledUnits + request.Loan.ScaledUnits;
            // No account is named and the note is empty; the instalment column keeps the opening
            // loan's instalment.
            Entry(connection, moment, uid, request.StaffUid, write.StaffName, write.ActorUid, EntryOpening, total,
                request.Owed.ScaledUnits, request.Advance.ScaledUnits, request.Loan.ScaledUnits, request.Instalment.ScaledUnits,
                null, string.Empty, request.RequestUid);

            // The opening loan is a loan of its own, under the entry's uid, recovered like any other.
            if (Positive(request.Loan))
            {
                LoanLine(connection, request.StaffUid, uid, request.Loan.ScaledUnits, uid);
            }

            // The balance move carries each opening figure as a positive delta.
            Line(connection, moment, request.StaffUid, PayEntryType.OpeningBalances, LedgerSourceTypes.StaffOpeningBalances, uid,
                total, request.Owed.ScaledUnits, request.Advance.ScaledUnits, request.Loan.ScaledUnits, string.Empty, write.ActorUid);
            Post(connection, moment, StaffPayPostings.Opening(write.StaffName, request.Owed, request.Advance, request.Loan),
                LedgerSourceTypes.StaffOpeningBalances, uid);
            return new PayOutcome(PayVerdict.Applied, uid, Balances: BalancesOf(connection, request.StaffUid), BalancesBefore: before);
        });
    }

    /// <inheritdoc />
    public PayOutcome VoidPayslip(VoidWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Trimmed first, so a blank reason is refused before the length is checked against the
        // note limit.
        var reason = (write.Request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return PayOutcome.Refused(PayVerdict.ReasonRequired);
        }

        if (reason.Length > StaffPayLimits.NoteLength)
        {
            return PayOutcome.Refused(PayVerdict.NoteTooLong);
        }

        var payslipUid = write.Request.PayslipUid;
        return Run((connection, moment) =>
        {
            // One read gives the payslip's worker, name, number and business number, and whether a
            // void already exists for it.
            var payslip = CatalogRead.One(connection,
                """
                SELECT staff_uid, coalesce(staff_name, ''), coalesce(document_number, ''), coalesce(business_number, 0),
                       EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid)
                FROM payslip p WHERE p.uid = ?1;
                """,
                statement => SecurityRowStamp.BindUid(statement, 1, payslipUid),
                statement => new VoidTarget(StaffPayColumns.Uid(statement, 0), StaffPayColumns.Text(statement, 1),
                    StaffPayColumns.Text(statement, 2), raw.sqlite3_column_int64(statement, 3), raw.sqlite3_column_int(statement, 4) != 0));
            if (payslip is null)
            {
                return PayOutcome.Refused(PayVerdict.UnknownPayslip);
            }

            if (payslip.Voided)
            {
                return PayOutcome.Refused(PayVerdict.AlreadyVoided);
            }

            // Only a worker's latest unvoided payslip can be voided. With payslips 7 and 8 both
            // standing, voiding 7 is refused until 8 is voided. A missing business number counts
            // as 0.
            if (PayDb.Scalar(connection,
                    """
                    SELECT count(*) FROM payslip p
                    WHERE p.staff_uid = ?1 AND p.uid <> ?2 AND coalesce(p.business_number, 0) > ?3
                      AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid);
                    """,
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, payslip.StaffUid);
                        SecurityRowStamp.BindUid(statement, 2, payslipUid);
                        raw.sqlite3_bind_int64(statement, 3, payslip.BusinessNumber);
                    }) > 0)
            {
                return PayOutcome.Refused(PayVerdict.NotLatestPayslip);
            }

            // A worker already taken off the books keeps the payslip their final pay was settled on.
            if (PayDb.Scalar(connection, "SELECT count(*) FROM staff_final_pay WHERE staff_uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, payslip.StaffUid)) > 0)
            {
                return PayOutcome.Refused(PayVerdict.VoidBlocked);
            }

            var before = BalancesOf(connection, payslip.StaffUid);
            // Sums every balance move written under the payslip's own uid: its earnings line and
            // any advance recovery or loan instalment. A payment made with the payslip has its own
            // uid, so its moves are not in these sums and stay in place.
            var own = CatalogRead.One(connection,
                "SELECT coalesce(sum(owed_delta_e4), 0), coalesce(sum(advance_delta_e4), 0), coalesce(sum(loan_delta_e4), 0) FROM staff_pay_line WHERE document_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, payslipUid),
                statement => new BalanceSums(raw.sqlite3_column_int64(statement, 0), raw.sqlite3_column_int64(statement, 1),
                    raw.sqlite3_column_int64(statement, 2))) ?? new BalanceSums(0, 0, 0);

            // What was already paid against the payslip cannot be taken back from the worker's hand: the owed
            // balance the void would leave below zero becomes an advance instead.
            var owedAfter = before.Owed.ScaledUnits - own.Owed;
            // Example: a payslip with net 1,000, all paid out at once, leaves owed at 0. Removing
            // its +1,000 owed gives -1,000, so 1,000 is reclassified. With nothing paid, owed
            // after is 0 and nothing is reclassified.
            var reclassified = owedAfter < 0 ? -owedAfter : 0;
            var voidUid = ids.NewId();
            // The void row keeps the reclassified amount alongside the reason and the payslip's
            // number.
            PayDb.Run(connection, """
                INSERT INTO payslip_void (uid, business_day, occurred_at_utc, payslip_number, payslip_uid, reason, reclassified_e4,
                  staff_name, staff_uid, voided_by_uid)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, voidUid);
                    StaffPayColumns.BindDay(statement, 2, moment.BusinessDay);
                    raw.sqlite3_bind_int64(statement, 3, moment.Seconds);
                    raw.sqlite3_bind_text(statement, 4, payslip.Number);
                    SecurityRowStamp.BindUid(statement, 5, payslipUid);
                    raw.sqlite3_bind_text(statement, 6, reason);
                    raw.sqlite3_bind_int64(statement, 7, reclassified);
                    raw.sqlite3_bind_text(statement, 8, payslip.StaffName);
                    SecurityRowStamp.BindUid(statement, 9, payslip.StaffUid);
                    SecurityRowStamp.BindUid(statement, 10, write.ActorUid);
                });

            // The loan instalments the payslip took go back onto the loans they came off.
            var loanLines = CatalogRead.Many(connection,
                "SELECT loan_uid, sum(delta_e4) FROM staff_loan_line WHERE document_uid = ?1 GROUP BY loan_uid;",
                statement => SecurityRowStamp.BindUid(statement, 1, payslipUid),
                statement => (Loan: StaffPayColumns.Uid(statement, 0), Delta: raw.sqlite3_column_int64(statement, 1)));
            // Loan moves are summed per loan. Each non-zero sum is written back with the opposite
            // sign under the void's uid, so the loans regain what the payslip took.
            foreach (var (loan, delta) in loanLines.Where(line => line.Delta != 0))
            {
                LoanLine(connection, payslip.StaffUid, loan, -delta, voidUid);
            }

            // The payslip's owed, advance and loan deltas are each reversed under the void's uid.
            Line(connection, moment, payslip.StaffUid, PayEntryType.PayslipVoided, (int)PayLineDocument.VoidedPayslip, voidUid,
                own.Owed, -own.Owed, -own.Advance, -own.Loan, string.Empty, write.ActorUid);
            if (reclassified > 0)
            {
                // The reclassified amount lifts owed back to zero and adds the same amount to
                // advance. In the example, owed goes from -1,000 to 0 and advance rises by 1,000.
                Line(connection, moment, payslip.StaffUid, PayEntryType.PaidPayReclassified, (int)PayLineDocument.VoidedPayslip, voidUid,
                    reclassified, reclassified, reclassified, 0, string.Empty, write.ActorUid);
            }

            // Only the payslip's own legs are read, by its uid and the payslip document type, in
            // uid order. StaffPayPostings.Void builds the void's journal from them and the
            // reclassified amount.
            var legs = CatalogRead.Many(connection,
                "SELECT account_code, coalesce(debit_e4, 0), coalesce(credit_e4, 0) FROM financial_ledger WHERE source_uid = ?1 AND source_type = ?2 ORDER BY uid;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, payslipUid);
                    raw.sqlite3_bind_int(statement, 2, (int)NumberedDocumentType.Payslip);
                },
                statement => new PostedLeg(raw.sqlite3_column_int(statement, 0),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency)));
            Post(connection, moment, StaffPayPostings.Void(payslip.StaffName, legs, Money.FromScaledUnits(reclassified, currency)),
                LedgerSourceTypes.PayslipVoid, voidUid);

            // Whatever the commission settlement reports for the voided payslip is returned as the
            // outcome's commission entries.
            var freed = commission.SettledBy(connection, payslipUid);
            return new PayOutcome(PayVerdict.Applied, voidUid, payslip.Number, Balances: BalancesOf(connection, payslip.StaffUid),
                BalancesBefore: before, CommissionEntries: freed);
        });
    }

    /// <inheritdoc />
    public PayOutcome FinalPay(FinalPayWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var request = write.Request;
        // Trimmed but not required; an empty reason is passed on to any write-off entry.
        var reason = (request.WriteOffReason ?? string.Empty).Trim();
        // A series is needed only for what happens: a payslip series when a payslip is included, a
        // payment series when an account is given.
        var payslipSeries = write.Payslip is null ? null : Series(NumberedDocumentType.Payslip);
        var paymentSeries = write.Account is null ? null : Series(NumberedDocumentType.StaffPayment);
        if (write.Payslip is not null && payslipSeries is null)
        {
            return PayOutcome.Refused(PayVerdict.NoNumberingSeries);
        }

        return Run((connection, moment) =>
        {
            // The replay check uses the final pay table; the payment and write-offs made here are
            // written with an empty request key.
            if (PayDb.Earlier(connection, "staff_final_pay", request.RequestUid, false) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid);
            }

            var before = BalancesOf(connection, request.StaffUid);
            // Made up front: when no payslip is written, the outcome's document uid is this final
            // pay uid.
            var finalUid = ids.NewId();
            PayOutcome paid;
            if (write.Payslip is { } payslip)
            {
                // The payslip is paid from the final pay's account with no pay-now amount, so the
                // settlement decides what is paid. A refused payslip returns at once and Run rolls
                // back.
                paid = WritePayslip(connection, moment, payslip with { Account = write.Account! }, null, payslipSeries!, paymentSeries);
                if (!paid.Applied)
                {
                    return paid;
                }
            }
            else if (Positive(before.Owed))
            {
                // Nothing left to earn: only what is already owed is paid out.
                if (FundsRefusal(connection, write.Account, before.Owed) is { } refused)
                {
                    return PayOutcome.Refused(refused);
                }

                // Checked after funds, so a worker with owed pay and no account is refused for the
                // missing account first.
                if (paymentSeries is null)
                {
                    return PayOutcome.Refused(PayVerdict.NoNumberingSeries);
                }

                // Exactly the owed balance is paid: all of it toward owed, none as advance, under
                // an empty request key.
                var payment = WritePayment(connection, moment, paymentSeries!, request.StaffUid, write.StaffName, write.Account!,
                    write.ActorUid, null, before.Owed, before.Owed, Money.Zero(currency), Guid.Empty);
                // The document slot is the final pay's uid with no number; the payment fills the
                // payment slots.
                paid = new PayOutcome(PayVerdict.Applied, finalUid, string.Empty, payment.Uid, payment.Number);
            }
            else
            {
                // No payslip and nothing owed: nothing is paid, and the final pay still goes
                // ahead.
                paid = new PayOutcome(PayVerdict.Applied, finalUid);
            }

            // What is still held after the pay is either left owed or written off, as chosen.
            var afterPay = BalancesOf(connection, request.StaffUid);
            // Balances are read after the pay because the payslip may have recovered advance or
            // taken an instalment; only what remains is written off. A held advance is written off
            // in full when that is chosen, and otherwise stays and is recorded as left.
            if (request.AdvanceChoice == FinalPayChoice.WriteOff && Positive(afterPay.Advance))
            {
                WriteOffEntry(connection, moment, request.StaffUid, write.StaffName, write.ActorUid, false, afterPay.Advance, reason, Guid.Empty);
            }

            if (request.LoanChoice == FinalPayChoice.WriteOff && Positive(afterPay.Loan))
            {
                // WriteOffEntry's result is not checked. When the outstanding loans cannot carry
                // the loan balance it writes nothing, and the final pay goes ahead with the loan
                // left.
                WriteOffEntry(connection, moment, request.StaffUid, write.StaffName, write.ActorUid, true, afterPay.Loan, reason, Guid.Empty);
            }

            // Read once more so the final pay row records what was left after any write-offs.
            var after = BalancesOf(connection, request.StaffUid);
            PayDb.Run(connection, """
                INSERT INTO staff_final_pay (uid, staff_uid, last_day, advance_left_e4, loan_left_e4, request_key, made_by_uid,
                  occurred_at_utc, business_day)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, finalUid);
                    SecurityRowStamp.BindUid(statement, 2, request.StaffUid);
                    StaffPayColumns.BindDay(statement, 3, request.LastDay);
                    raw.sqlite3_bind_int64(statement, 4, after.Advance.ScaledUnits);
                    raw.sqlite3_bind_int64(statement, 5, after.Loan.ScaledUnits);
                    StaffPayColumns.BindRequestKey(statement, 6, request.RequestUid);
                    SecurityRowStamp.BindUid(statement, 7, write.ActorUid);
                    raw.sqlite3_bind_int64(statement, 8, moment.Seconds);
                    StaffPayColumns.BindDay(statement, 9, moment.BusinessDay);
                });
            // The pay outcome keeps its document and payment; only the balances are replaced with
            // those from before and after the whole final pay.
            return paid with { Balances = after, BalancesBefore = before };
        });
    }

    // ---- The payslip ----

    /// <summary>The payslip, its lines and days, its balance moves, its journal and the payment made with it.</summary>
    private PayOutcome WritePayslip(DatastoreConnection connection, Moment moment, PayslipWrite write, Money? payNow,
        NumberingSeries payslipSeries, NumberingSeries? paymentSeries)
    {
        var request = write.Request;
        var staff = request.StaffUid;

        // The figures the payslip was planned from must still stand: no payslip since, no new basis row,
        // and the same unsettled commission.
        var paidThrough = PayDb.Scalar(connection,
            "SELECT coalesce(max(p.to_day), -1) FROM payslip p WHERE p.staff_uid = ?1 AND NOT EXISTS (SELECT 1 FROM payslip_void v WHERE v.payslip_uid = p.uid);",
            statement => SecurityRowStamp.BindUid(statement, 1, staff));
        // Counts the basis rows in force by the payslip's last day, so a basis added or back-dated
        // since planning changes the count.
        var basisRows = PayDb.Scalar(connection, "SELECT count(*) FROM staff_pay_basis WHERE staff_uid = ?1 AND effective_from <= ?2;",
            statement => { SecurityRowStamp.BindUid(statement, 1, staff); StaffPayColumns.BindDay(statement, 2, request.To); });
        // paidThrough is the latest to_day of the worker's unvoided payslips, or -1 when there are
        // none. Any such payslip reaching into the new period refuses it: with the last one ending
        // on day N, a payslip from N is refused and one from N+1 passes.
        if (paidThrough >= write.From.DayNumber || basisRows != write.ObservedBasisRows)
        {
            return PayOutcome.Refused(PayVerdict.PayChangedMeanwhile);
        }

        // A null commission list is planned as none.
        var entries = write.Commission ?? [];
        var unsettled = commission.Unsettled(connection, staff, request.To);
        // Entries and amounts must both match, so a commission added, reversed or repriced since
        // planning refuses the payslip.
        if (!SameEntries(entries, unsettled))
        {
            return PayOutcome.Refused(PayVerdict.CommissionChangedMeanwhile);
        }

        var zero = Money.Zero(currency);
        var commissionLine = PayCommission.Line(entries, write.From, request.To, currency);
        var commissionAmount = PayCommission.AmountOf(commissionLine, currency);
        var corrections = write.Corrections.Aggregate(zero, (sum, line) => sum + line.Amount);
        var additions = request.Additions.Aggregate(zero, (sum, line) => sum + line.Amount);
        var deductions = request.Deductions.Aggregate(zero, (sum, line) => sum + line.Amount);
        // Example: earned 10,000, corrections -500, commission 1,200, additions 300 and deductions
        // 800 give net 10,200. Net may fall below zero.
        var net = write.Calculation.Earned + corrections + commissionAmount + additions - deductions;

        var before = BalancesOf(connection, staff);
        var loans = PayDb.OutstandingLoans(connection, staff, currency);
        // Advance recovery, loan instalment and the amount paid now are worked out from net and
        // from the balances and loans read under the lock. A refusal returns before anything is
        // written.
        if (PaySettlements.Resolve(net, before, loans, request.RecoverAdvance, request.LoanInstalment, payNow,
                out var resolved) is { } refused)
        {
            return PayOutcome.Refused(refused);
        }

        var settlement = resolved!;
        // Funds are checked only when something is paid now.
        if (Positive(settlement.PaidNow) && FundsRefusal(connection, write.Account, settlement.PaidNow) is { } short_)
        {
            return PayOutcome.Refused(short_);
        }

        if (Positive(settlement.PaidNow) && paymentSeries is null)
        {
            return PayOutcome.Refused(PayVerdict.NoNumberingSeries);
        }

        var uid = ids.NewId();
        // The number is allocated only once no refusal remains, and inside the transaction, so a
        // rollback takes it back too.
        var numbered = Allocate(connection, payslipSeries, moment);
        // Basis columns stay null when the payslip had no basis.
        PayDb.Run(connection, """
            INSERT INTO payslip (uid, additions_e4, basis_amount_e4, basis_from, basis_kind, business_day, business_number, commission_e4,
              corrections_e4, deductions_e4, document_number, earned_e4, from_day, instalment_e4, made_by_uid, net_e4, occurred_at_utc,
              overtime_multiplier, overtime_per_hour_e4, recovered_e4, staff_name, staff_uid, to_day, request_key, branch_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22, ?23, ?24, ?25);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_int64(statement, 2, additions.ScaledUnits);
                StaffPayColumns.BindNullableInt(statement, 3, write.Basis?.Amount.ScaledUnits);
                StaffPayColumns.BindNullableInt(statement, 4, write.Basis?.EffectiveFrom.DayNumber);
                StaffPayColumns.BindNullableInt(statement, 5, write.Basis is { } basis ? (int)basis.Kind : null);
                StaffPayColumns.BindDay(statement, 6, moment.BusinessDay);
                raw.sqlite3_bind_int64(statement, 7, numbered.Number);
                raw.sqlite3_bind_int64(statement, 8, commissionAmount.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 9, corrections.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 10, deductions.ScaledUnits);
                raw.sqlite3_bind_text(statement, 11, numbered.DocumentNumber);
                raw.sqlite3_bind_int64(statement, 12, write.Calculation.Earned.ScaledUnits);
                StaffPayColumns.BindDay(statement, 13, write.From);
                raw.sqlite3_bind_int64(statement, 14, settlement.Instalment.ScaledUnits);
                SecurityRowStamp.BindUid(statement, 15, write.ActorUid);
                raw.sqlite3_bind_int64(statement, 16, net.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 17, moment.Seconds);
                // Decimals are stored as invariant text so a culture's decimal separator never
                // changes the stored value.
                if (write.Basis?.OvertimeMultiplier is { } multiplier) raw.sqlite3_bind_text(statement, 18, Text(multiplier));
                else raw.sqlite3_bind_null(statement, 18);
                StaffPayColumns.BindNullableInt(statement, 19, write.Basis?.OvertimePerHour?.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 20, settlement.Recovered.ScaledUnits);
                raw.sqlite3_bind_text(statement, 21, write.StaffName);
                SecurityRowStamp.BindUid(statement, 22, staff);
                StaffPayColumns.BindDay(statement, 23, request.To);
                StaffPayColumns.BindRequestKey(statement, 24, request.RequestUid);
                SecurityRowStamp.BindUid(statement, 25, branchUid);
            });

        // seq runs from 1 across every line in the order written: calculated lines, corrections,
        // additions, deductions, then commission.
        var seq = 0;
        // The journal's line amounts are earned as a single figure, corrections, additions and
        // negated deductions. Commission goes to the posting separately.
        var lineAmounts = new List<Money>();
        foreach (var line in write.Calculation.Lines)
        {
            PayslipLine(connection, uid, ++seq, PayslipLineOrigin.Calculated, line, string.Empty, string.Empty, line.Amount);
        }

        lineAmounts.Add(write.Calculation.Earned);
        foreach (var line in write.Corrections)
        {
            PayslipLine(connection, uid, ++seq, PayslipLineOrigin.Correction, line, string.Empty, string.Empty, line.Amount);
            lineAmounts.Add(line.Amount);
        }

        foreach (var line in request.Additions)
        {
            PayslipLine(connection, uid, ++seq, PayslipLineOrigin.Addition, null, line.Label.Trim(), (line.Note ?? string.Empty).Trim(), line.Amount);
            lineAmounts.Add(line.Amount);
        }

        foreach (var line in request.Deductions)
        {
            PayslipLine(connection, uid, ++seq, PayslipLineOrigin.Deduction, null, line.Label.Trim(), (line.Note ?? string.Empty).Trim(), line.Amount);
            // Stored positive on its line, but negated for the journal.
            lineAmounts.Add(-line.Amount);
        }

        if (commissionLine is not null)
        {
            PayslipLine(connection, uid, ++seq, PayslipLineOrigin.Commission, commissionLine, string.Empty, string.Empty, commissionLine.Amount);
        }

        foreach (var day in write.RangeDays)
        {
            // Purpose 1: days the payslip paid.
            PayslipDay(connection, uid, 1, day);
        }

        foreach (var day in write.CorrectedDays)
        {
            // Purpose 2: paid days the payslip carried a correction for.
            PayslipDay(connection, uid, 2, day);
        }

        // The balance moves: what was earned (or, below zero, held against the worker), then the recoveries.
        Line(connection, moment, staff, PayEntryType.Payslip, (int)PayLineDocument.Payslip, uid, net.ScaledUnits,
            Math.Max(net.ScaledUnits, 0), Math.Max(-net.ScaledUnits, 0), 0, string.Empty, write.ActorUid);
        // Just before this, a net above zero raised owed, and a net below zero raised advance by
        // its size, so net -200 adds 200 to advance. A recovery then takes the recovered amount
        // off both owed and advance.
        if (!settlement.Recovered.IsZero)
        {
            Line(connection, moment, staff, PayEntryType.AdvanceRecovered, (int)PayLineDocument.Payslip, uid,
                settlement.Recovered.ScaledUnits, -settlement.Recovered.ScaledUnits, -settlement.Recovered.ScaledUnits, 0,
                string.Empty, write.ActorUid);
        }

        if (!settlement.Instalment.IsZero)
        {
            // The instalment lowers owed and loan, and its per-loan shares go onto the loans as
            // negative moves under the payslip's uid.
            Line(connection, moment, staff, PayEntryType.LoanInstalment, (int)PayLineDocument.Payslip, uid,
                settlement.Instalment.ScaledUnits, -settlement.Instalment.ScaledUnits, 0, -settlement.Instalment.ScaledUnits,
                string.Empty, write.ActorUid);
            // Zero shares write no loan line.
            foreach (var share in settlement.LoanShares.Where(share => !share.Amount.IsZero))
            {
                LoanLine(connection, staff, share.LoanUid, -share.Amount.ScaledUnits, uid);
            }
        }

        // Posted under the payslip document type and uid, which is how a void finds these legs
        // again.
        Post(connection, moment, StaffPayPostings.Payslip(write.StaffName, lineAmounts, net, settlement.Recovered,
            settlement.Instalment, commissionAmount), (int)NumberedDocumentType.Payslip, uid);

        if (entries.Count > 0)
        {
            // Each settled entry gets a fresh uid, and the settlement is stamped with the
            // payslip's clock reading.
            commission.Settle(connection, uid, staff, entries, [.. entries.Select(_ => ids.NewId())], moment.Staff);
        }

        (Guid Uid, string Number)? payment = Positive(settlement.PaidNow)
            ? WritePayment(connection, moment, paymentSeries!, staff, write.StaffName, write.Account, write.ActorUid, uid,
                settlement.PaidNow, settlement.PaidTowardOwed, settlement.BecameAdvance, Guid.Empty)
            : null;
        // The payment slots are empty when nothing was paid now. The outcome also carries the
        // settlement, balances after and before, and the commission count and amount.
        return new PayOutcome(PayVerdict.Applied, uid, numbered.DocumentNumber, payment?.Uid ?? Guid.Empty, payment?.Number ?? string.Empty,
            settlement, BalancesOf(connection, staff), before, entries.Count, commissionAmount);
    }

    /// <summary>Whether the commission the payslip was planned with is the commission still unsettled.</summary>
    private static bool SameEntries(IReadOnlyList<PayCommissionEntry> planned, IReadOnlyList<PayCommissionEntry> standing) =>
        planned.Count == standing.Count
        && planned.Select(entry => (entry.EntryUid, entry.Amount.ScaledUnits)).OrderBy(entry => entry.EntryUid)
            .SequenceEqual(standing.Select(entry => (entry.EntryUid, entry.Amount.ScaledUnits)).OrderBy(entry => entry.EntryUid));

    /// <summary>One <c>payslip_line</c> row: a worked line with its working, or an entered line with its label.</summary>
    private static void PayslipLine(DatastoreConnection connection, Guid payslipUid, int seq, PayslipLineOrigin origin, PayLine? line,
        string label, string note, Money amount) =>
        PayDb.Run(connection, """
            INSERT INTO payslip_line (payslip_uid, seq, origin, kind, label, note, from_day, to_day, amount_e4, adjustment_e4, days_x100,
              minutes, working_days, period_working_days, period_start, salary_e4, rate, divisor, split_mode, split_days_in_month,
              split_weekly_days, split_value, multiplier, earlier_shares_e4, is_completion, was_status, now_status,
              commission_earned_count, commission_earned_e4, commission_reversed_count, commission_reversed_e4,
              not_marked_days_x100, not_marked_e4)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, ?20, ?21, ?22, ?23, ?24, ?25,
              ?26, ?27, ?28, ?29, ?30, ?31, ?32, ?33);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, payslipUid);
                raw.sqlite3_bind_int(statement, 2, seq);
                raw.sqlite3_bind_int(statement, 3, (int)origin);
                // Entered lines have no worked line, so their kind is 0 and the worked columns
                // fall back to 0 or null.
                raw.sqlite3_bind_int(statement, 4, line is null ? 0 : (int)line.Kind);
                raw.sqlite3_bind_text(statement, 5, label);
                raw.sqlite3_bind_text(statement, 6, note);
                StaffPayColumns.BindNullableInt(statement, 7, line?.From.DayNumber);
                StaffPayColumns.BindNullableInt(statement, 8, line?.To.DayNumber);
                raw.sqlite3_bind_int64(statement, 9, amount.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 10, line?.Adjustment.ScaledUnits ?? 0);
                // Days are stored in hundredths, rounded with decimal.Round's default rounding:
                // 1.5 days become 150.
                raw.sqlite3_bind_int64(statement, 11, (long)decimal.Round((line?.Days ?? 0m) * 100m));
                raw.sqlite3_bind_int(statement, 12, line?.Minutes ?? 0);
                raw.sqlite3_bind_int(statement, 13, line?.WorkingDays ?? 0);
                raw.sqlite3_bind_int(statement, 14, line?.PeriodWorkingDays ?? 0);
                StaffPayColumns.BindNullableInt(statement, 15, line?.PeriodStart?.DayNumber);
                StaffPayColumns.BindNullableInt(statement, 16, line?.Salary?.ScaledUnits);
                // Rate is stored as invariant text, with 0 when there is no worked line.
                raw.sqlite3_bind_text(statement, 17, Text(line?.Rate ?? 0m));
                raw.sqlite3_bind_int(statement, 18, line?.Divisor ?? 0);
                StaffPayColumns.BindNullableInt(statement, 19, line?.Split is { } split ? (int)split.Mode : null);
                raw.sqlite3_bind_int(statement, 20, line?.Split?.DaysInMonth ?? 0);
                raw.sqlite3_bind_int(statement, 21, line?.Split?.WeeklyHolidayDays ?? 0);
                if (line?.Split is { } value) raw.sqlite3_bind_text(statement, 22, value.Value.ToString(CultureInfo.InvariantCulture));
                else raw.sqlite3_bind_null(statement, 22);
                raw.sqlite3_bind_text(statement, 23, Text(line?.Multiplier ?? 0m));
                StaffPayColumns.BindNullableInt(statement, 24, line?.EarlierShares?.ScaledUnits);
                raw.sqlite3_bind_int(statement, 25, line?.IsCompletion == true ? 1 : 0);
                StaffPayColumns.BindNullableInt(statement, 26, line?.WasStatus is { } was ? (int)was : null);
                StaffPayColumns.BindNullableInt(statement, 27, line?.NowStatus is { } now ? (int)now : null);
                // Commission working is stored only for commission lines.
                var working = line?.Kind == PayLineKind.Commission ? line.CommissionWorking : null;
                StaffPayColumns.BindNullableInt(statement, 28, working?.EarnedCount);
                StaffPayColumns.BindNullableInt(statement, 29, working?.Earned.ScaledUnits);
                StaffPayColumns.BindNullableInt(statement, 30, working?.ReversedCount);
                StaffPayColumns.BindNullableInt(statement, 31, working?.Reversed.ScaledUnits);
                // Unmarked days follow the same hundredths rule.
                raw.sqlite3_bind_int64(statement, 32, (long)decimal.Round((line?.NotMarkedDays ?? 0m) * 100m));
                StaffPayColumns.BindNullableInt(statement, 33, line?.NotMarkedValue?.ScaledUnits);
            });

    /// <summary>One <c>payslip_day</c> row: purpose 1 is a day the payslip paid, 2 a paid day it carried a correction for.</summary>
    private static void PayslipDay(DatastoreConnection connection, Guid payslipUid, int purpose, DayFact day) =>
        PayDb.Run(connection, """
            INSERT INTO payslip_day (payslip_uid, day, purpose, status, minutes, exit_missing, is_week_off, is_holiday, not_marked_paid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, payslipUid);
                StaffPayColumns.BindDay(statement, 2, day.Day);
                raw.sqlite3_bind_int(statement, 3, purpose);
                // A day with no status stores null.
                StaffPayColumns.BindNullableInt(statement, 4, day.Status is { } status ? (int)status : null);
                StaffPayColumns.BindNullableInt(statement, 5, day.Minutes);
                raw.sqlite3_bind_int(statement, 6, day.ExitMissing ? 1 : 0);
                raw.sqlite3_bind_int(statement, 7, day.IsWeekOff ? 1 : 0);
                raw.sqlite3_bind_int(statement, 8, day.IsHoliday ? 1 : 0);
                // Three states are kept: null when unset, else 1 or 0.
                StaffPayColumns.BindNullableInt(statement, 9, day.NotMarkedPaid is { } paid ? (paid ? 1 : 0) : null);
            });

    // ---- Payments, loans and entries ----

    /// <summary>A payment to the worker: what is owed is cleared first, the rest becomes an advance.</summary>
    private (Guid Uid, string Number) WritePayment(DatastoreConnection connection, Moment moment, NumberingSeries paymentSeries,
        Guid staffUid, string staffName, FinancialAccount account, Guid actorUid, Guid? payslipUid, Money amount, Money towardOwed,
        Money becameAdvance, Guid requestKey)
    {
        var uid = ids.NewId();
        // Allocated inside the caller's transaction, like every number here.
        var numbered = Allocate(connection, paymentSeries, moment);
        PayDb.Run(connection, """
            INSERT INTO staff_payment (uid, account_name, account_uid, advance_part_e4, amount_e4, business_day, business_number,
              document_number, occurred_at_utc, owed_part_e4, paid_by_uid, payslip_uid, staff_name, staff_uid, request_key)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_text(statement, 2, account.Name);
                SecurityRowStamp.BindUid(statement, 3, account.Uid);
                raw.sqlite3_bind_int64(statement, 4, becameAdvance.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 5, amount.ScaledUnits);
                StaffPayColumns.BindDay(statement, 6, moment.BusinessDay);
                raw.sqlite3_bind_int64(statement, 7, numbered.Number);
                raw.sqlite3_bind_text(statement, 8, numbered.DocumentNumber);
                raw.sqlite3_bind_int64(statement, 9, moment.Seconds);
                raw.sqlite3_bind_int64(statement, 10, towardOwed.ScaledUnits);
                SecurityRowStamp.BindUid(statement, 11, actorUid);
                // Null for a payment not made with a payslip.
                PayDb.BindNullableUid(statement, 12, payslipUid);
                raw.sqlite3_bind_text(statement, 13, staffName);
                SecurityRowStamp.BindUid(statement, 14, staffUid);
                StaffPayColumns.BindRequestKey(statement, 15, requestKey);
            });
        // The amount column carries the whole payment; owed falls by the part toward owed and
        // advance rises by the rest. Paying 500 with towardOwed 300 and becameAdvance 200 moves
        // owed -300 and advance +200.
        Line(connection, moment, staffUid, PayEntryType.Payment, (int)PayLineDocument.Payment, uid, amount.ScaledUnits,
            -towardOwed.ScaledUnits, becameAdvance.ScaledUnits, 0, account.Name, actorUid);
        Post(connection, moment, StaffPayPostings.Payment(staffName, LedgerAccountRef.Of(account), amount, towardOwed),
            (int)NumberedDocumentType.StaffPayment, uid);
        return (uid, numbered.DocumentNumber);
    }

    /// <summary>An advance or a loan: money out of an account, numbered, against the worker.</summary>
    private PayOutcome Lend(Guid staffUid, Money amount, FinancialAccount account, Guid requestKey, NumberedDocumentType type,
        Action<DatastoreConnection, Moment, Guid, NumberAllocation> write, string table)
    {
        // A null account throws rather than being refused.
        ArgumentNullException.ThrowIfNull(account);
        if (!Positive(amount) || amount.Currency != currency)
        {
            return PayOutcome.Refused(PayVerdict.InvalidAmount);
        }

        if (Series(type) is not { } numbering)
        {
            return PayOutcome.Refused(PayVerdict.NoNumberingSeries);
        }

        return Run((connection, moment) =>
        {
            // The table name picks where the request key is looked up, and true asks for the
            // number too.
            if (PayDb.Earlier(connection, table, requestKey, true) is { } earlier)
            {
                return new PayOutcome(PayVerdict.Replayed, earlier.Uid, earlier.Number);
            }

            if (FundsRefusal(connection, account, amount) is { } refused)
            {
                return PayOutcome.Refused(refused);
            }

            var before = BalancesOf(connection, staffUid);
            var uid = ids.NewId();
            // The number is taken only after the funds check has passed.
            var numbered = Allocate(connection, numbering, moment);
            // The caller's closure writes the document row, its balance move and its legs under
            // this uid and number.
            write(connection, moment, uid, numbered);
            return new PayOutcome(PayVerdict.Applied, uid, numbered.DocumentNumber, Balances: BalancesOf(connection, staffUid),
                BalancesBefore: before);
        });
    }

    /// <summary>A write-off of held advance or outstanding loan, against the books' write-off expense. Null when the
    /// loans cannot carry the amount.</summary>
    private Guid? WriteOffEntry(DatastoreConnection connection, Moment moment, Guid staffUid, string staffName, Guid actorUid,
        bool loan, Money amount, string reason, Guid requestKey)
    {
        // This uid serves as the entry, the loan moves' document and the ledger source.
        var uid = ids.NewId();
        if (loan)
        {
            var loans = PayDb.OutstandingLoans(connection, staffUid, currency);
            // The loans' own total must cover the amount; otherwise nothing is written and null is
            // returned.
            if (amount > LoanAllocations.Outstanding(loans, currency))
            {
                return null;
            }

            // Taken from the loans oldest first, as with repayments.
            foreach (var share in LoanAllocations.OldestFirst(loans, amount))
            {
                LoanLine(connection, staffUid, share.LoanUid, -share.Amount.ScaledUnits, uid);
            }
        }

        // The written-off amount goes into the advance or loan column as a positive figure, with
        // the other at zero.
        Entry(connection, moment, uid, staffUid, staffName, actorUid, loan ? EntryLoanWriteOff : EntryAdvanceWriteOff, amount.ScaledUnits,
            0, loan ? 0 : amount.ScaledUnits, loan ? amount.ScaledUnits : 0, 0, null, reason, requestKey);
        // The balance move takes the amount off the advance or loan balance and leaves owed
        // untouched.
        Line(connection, moment, staffUid, loan ? PayEntryType.LoanWrittenOff : PayEntryType.AdvanceWrittenOff, LedgerSourceTypes.StaffWriteOff,
            uid, amount.ScaledUnits, 0, loan ? 0 : -amount.ScaledUnits, loan ? -amount.ScaledUnits : 0, string.Empty, actorUid);
        // Posted against the write-off source type with this entry's uid.
        Post(connection, moment, StaffPayPostings.WriteOff(staffName, amount, loan), LedgerSourceTypes.StaffWriteOff, uid);
        return uid;
    }

    /// <summary>One <c>staff_pay_entry</c> row: a repayment, a write-off or the opening balances.</summary>
    private static void Entry(DatastoreConnection connection, Moment moment, Guid uid, Guid staffUid, string staffName, Guid actorUid,
        int kind, long amount, long owed, long advance, long loan, long instalment, FinancialAccount? account, string? note, Guid requestKey) =>
        PayDb.Run(connection, """
            INSERT INTO staff_pay_entry (uid, business_day, entered_by_uid, instalment_e4, kind, loan_e4, staff_name, staff_uid,
              amount_e4, owed_e4, advance_e4, account_uid, account_name, note, occurred_at_utc, request_key)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                StaffPayColumns.BindDay(statement, 2, moment.BusinessDay);
                SecurityRowStamp.BindUid(statement, 3, actorUid);
                raw.sqlite3_bind_int64(statement, 4, instalment);
                raw.sqlite3_bind_int(statement, 5, kind);
                raw.sqlite3_bind_int64(statement, 6, loan);
                raw.sqlite3_bind_text(statement, 7, staffName);
                SecurityRowStamp.BindUid(statement, 8, staffUid);
                raw.sqlite3_bind_int64(statement, 9, amount);
                raw.sqlite3_bind_int64(statement, 10, owed);
                raw.sqlite3_bind_int64(statement, 11, advance);
                PayDb.BindNullableUid(statement, 12, account?.Uid);
                // No account means an empty name and a null uid.
                raw.sqlite3_bind_text(statement, 13, account?.Name ?? string.Empty);
                raw.sqlite3_bind_text(statement, 14, (note ?? string.Empty).Trim());
                raw.sqlite3_bind_int64(statement, 15, moment.Seconds);
                StaffPayColumns.BindRequestKey(statement, 16, requestKey);
            });

    /// <summary>One move on one loan, under the document that made it.</summary>
    private static void LoanLine(DatastoreConnection connection, Guid staffUid, Guid loanUid, long delta, Guid documentUid) =>
        PayDb.Run(connection, "INSERT INTO staff_loan_line (staff_uid, loan_uid, delta_e4, document_uid) VALUES (?1, ?2, ?3, ?4);",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, staffUid);
                SecurityRowStamp.BindUid(statement, 2, loanUid);
                // Positive when a loan is given or a void restores it; negative when it is repaid,
                // taken by instalment or written off.
                raw.sqlite3_bind_int64(statement, 3, delta);
                SecurityRowStamp.BindUid(statement, 4, documentUid);
            });

    /// <summary>
    /// Converts the enum to its stored number and passes it to the int overload, which also takes
    /// ledger source numbers directly.
    /// </summary>
    private static void Line(DatastoreConnection connection, Moment moment, Guid staffUid, PayEntryType entry, PayLineDocument document,
        Guid documentUid, long amount, long owed, long advance, long loan, string accountName, Guid byUid) =>
        Line(connection, moment, staffUid, entry, (int)document, documentUid, amount, owed, advance, loan, accountName, byUid);

    /// <summary>One balance move on the worker's pay statement (<c>staff_pay_line</c>).</summary>
    private static void Line(DatastoreConnection connection, Moment moment, Guid staffUid, PayEntryType entry, int documentType,
        Guid documentUid, long amount, long owed, long advance, long loan, string accountName, Guid byUid) =>
        PayDb.Run(connection, """
            INSERT INTO staff_pay_line (staff_uid, entry_type, document_type, document_uid, amount_e4, owed_delta_e4, advance_delta_e4,
              loan_delta_e4, account_name, by_uid, occurred_at_utc, business_day)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, staffUid);
                raw.sqlite3_bind_int(statement, 2, (int)entry);
                raw.sqlite3_bind_int(statement, 3, documentType);
                SecurityRowStamp.BindUid(statement, 4, documentUid);
                raw.sqlite3_bind_int64(statement, 5, amount);
                raw.sqlite3_bind_int64(statement, 6, owed);
                raw.sqlite3_bind_int64(statement, 7, advance);
                raw.sqlite3_bind_int64(statement, 8, loan);
                raw.sqlite3_bind_text(statement, 9, accountName);
                SecurityRowStamp.BindUid(statement, 10, byUid);
                raw.sqlite3_bind_int64(statement, 11, moment.Seconds);
                StaffPayColumns.BindDay(statement, 12, moment.BusinessDay);
            });

    // ---- Plumbing ----

    /// <summary>The document's ledger legs, under its source type and uid.</summary>
    private void Post(DatastoreConnection connection, Moment moment, LedgerJournal journal, int sourceType, Guid sourceUid)
    {
        var time = moment.Timestamps;
        // One new uid per journal line. Rows are written on the same connection inside the open
        // transaction, so the legs commit or roll back with the document.
        foreach (var row in LedgerRows.Described(journal, [.. journal.Lines.Select(_ => ids.NewId())], sourceType, sourceUid, branchUid,
                     stamp.DeviceOrdinal, time.OccurredAtUtc, moment.BusinessDay, time.SystemClockUtc, time.Monotonic, time.Confidence))
        {
            FinalisationTransaction.Write(connection, row);
        }
    }

    /// <summary>Why the account cannot pay the amount out, read under the write lock; null when it can.</summary>
    private PayVerdict? FundsRefusal(DatastoreConnection connection, FinancialAccount? account, Money amount)
    {
        if (account is null)
        {
            // No account is acceptable only when nothing is to be paid out.
            return amount.IsZero ? null : PayVerdict.AccountRequired;
        }

        // An account that is not active is refused as unknown.
        if (UsableAccount(connection, account.Uid) is not { } active)
        {
            return PayVerdict.UnknownAccount;
        }

        // The account's net must reach the amount: with 5,000 held, 5,000 passes and 6,000 is
        // refused for insufficient funds.
        return SqliteFinancialAccountStore.Net(connection, active) < amount.ScaledUnits ? PayVerdict.InsufficientFunds : null;
    }

    /// <summary>
    /// Only active accounts count, so an account closed after the request was built is not found.
    /// </summary>
    private static FinancialAccount? UsableAccount(DatastoreConnection connection, Guid accountUid) =>
        SqliteFinancialAccountStore.ActiveOn(connection).FirstOrDefault(candidate => candidate.Uid == accountUid);

    /// <summary>
    /// The worker's owed, advance and loan balances, turned into money in the store's currency.
    /// </summary>
    private PayBalances BalancesOf(DatastoreConnection connection, Guid staffUid) =>
        PayDb.Balances(connection, staffUid).ToBalances(currency);

    /// <summary>The branch's active series for the document type, built; null when there is none.</summary>
    private NumberingSeries? Series(NumberedDocumentType type) =>
        NumberingSeriesResolver.Resolve(series, type, branchUid, registerUid: null) is { } definition
        && definition.TryBuild(out var numbering, out _)
            ? numbering
            : null;

    /// <summary>
    /// The counter store works on the open connection, so a number taken here is undone if the
    /// transaction rolls back.
    /// </summary>
    private NumberAllocation Allocate(DatastoreConnection connection, NumberingSeries numbering, Moment moment) =>
        new NumberingAllocator(new SqliteNumberingCounterStore(connection, stamp.DeviceOrdinal))
            .Allocate(numbering, moment.Timestamps.OccurredAtUtc, moment.Calendar);

    /// <summary>
    /// Zero counts as not positive, as do negative amounts.
    /// </summary>
    private static bool Positive(Money amount) => amount.ScaledUnits > 0;

    private static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>Runs the write in one transaction on the writer thread; only an applied write is committed.</summary>
    private PayOutcome Run(Func<DatastoreConnection, Moment, PayOutcome> work)
    {
        // One reading of the clock per write; every row the write inserts shares it.
        var timestamps = stamp.Take();
        var days = calendar();
        // The staff-pay stamp is built from the same reading: unix seconds, business day number,
        // system clock seconds, confidence and device ordinal.
        var moment = new Moment(timestamps, days.DayOf(timestamps.OccurredAtUtc), days,
            new StaffPayRowStamp(timestamps.OccurredAtUtc.ToUnixTimeSeconds(), days.DayOf(timestamps.OccurredAtUtc).DayNumber,
                timestamps.SystemClockUtc.ToUnixTimeSeconds(), (int)timestamps.Confidence, stamp.DeviceOrdinal));
        return writer.Submit(connection =>
        {
            // The write lock is taken at the start, so the balances and accounts read inside are
            // the ones the document is checked against.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                var outcome = work(connection, moment);
                // Refusals, replays and any other outcome that is not Applied are rolled back.
                SqliteCall.Execute(connection.Handle, outcome.Applied ? "COMMIT;" : "ROLLBACK;");
                return outcome;
            }
            catch
            {
                // An exception also rolls back before it is rethrown.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    /// <summary>The one reading of the clock a write is stamped with.</summary>
    private sealed record Moment(DocumentTimestamps Timestamps, DateOnly BusinessDay, BusinessDayCalendar Calendar, StaffPayRowStamp Staff)
    {
        /// <summary>
        /// Unix seconds of the occurred-at time, the form document rows store in occurred_at_utc.
        /// </summary>
        public long Seconds => Timestamps.OccurredAtUtc.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Fields come in the order the void's payslip query selects them.
    /// </summary>
    private sealed record VoidTarget(Guid StaffUid, string StaffName, string Number, long BusinessNumber, bool Voided);
}
