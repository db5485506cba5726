using SQLitePCL;
using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Numbering;
using TalroVia.Core.Sync;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// Writes a return's void: the <c>return_void</c> row, the returned stock taken back out at the
/// cost it came in at (the plan's reversal), the customer's account charged again with what the
/// return credited to it, the store credit the return issued revoked, the return's journal mirrored,
/// the serial units the return took back sold again by their sale lines at the place the sale took
/// them from, and the audit and oplog rows - all in one transaction,
/// after the rules are proven again inside it, so a race lost since the check refuses and writes
/// nothing.
/// </summary>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public sealed class ReturnVoidDocumentService : IReturnVoidDocumentWriter
{
    private readonly StockLedgerWriter stock;
    private readonly IIdGenerator ids;
    private readonly AuditTerminal terminal;
    private readonly OplogWriter oplog;

    public ReturnVoidDocumentService(
        StockLedgerWriter stock,
        IIdGenerator ids,
        AuditTerminal terminal,
        OperationJournal? operations,
        OplogWriter oplog)
    {
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(terminal);
        ArgumentNullException.ThrowIfNull(oplog);
        this.stock = stock;
        this.ids = ids;
        this.terminal = terminal;
        this.oplog = oplog;
    }

    /// <inheritdoc />
    /// <exception cref="ReturnVoidRefusedException">A rule no longer holds inside the write's transaction.</exception>
    public async Task WriteAsync(ReturnVoidPlan plan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var record = plan.Record;
        await stock.AppendAsync(
            new StockMovementContext(record.UserUid, record.RegisterUid == Guid.Empty ? null : record.RegisterUid),
            plan.Reversal,
            (connection, instant) =>
            {
                ReturnVoidRuleChecks.Verify(connection, plan);
                var rows = new List<FinalisationRow>();
                BuildRows(connection, plan, instant, rows);
                DocumentAudit.Append(
                    connection, ids, terminal, instant.Timestamps, record.UserUid, record.ApproverUid, record.BranchUid,
                    record.RegisterUid, AuditAction.ReturnVoided, AuditEntityType.ReturnDocument, record.ReturnUid,
                    AuditValue.FromMoney(record.Total), AuditValue.Absent, record.Reason);
                return rows;
            },
            postCommit: (connection, instant, _) =>
            {
                oplog.Append(connection, OplogEntityKind.ReturnVoid, record.Uid, OperationKey.None, instant.OccurredAtUtc);
                return [];
            },
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private void BuildRows(DatastoreConnection connection, ReturnVoidPlan plan, StockMovementInstant instant, List<FinalisationRow> rows)
    {
        var record = plan.Record;
        var original = plan.Original;
        var timestamps = instant.Timestamps;
        var number = string.IsNullOrEmpty(record.ReturnNumber) ? original.BusinessNumber : record.ReturnNumber;

        rows.Add(new(
            """
            INSERT INTO return_void (
              uid, branch_uid, register_uid, session_uid, return_uid, return_number, reason, user_uid,
              approver_uid, was_closed_session, total_e4, tax_e4, business_day, device_ordinal, occurred_at_utc,
              sys_clock_utc, boot_session_id, mono_ticks, time_confidence, operation_uid)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19, NULL);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, record.Uid);
                Optional(statement, 2, record.BranchUid);
                Optional(statement, 3, record.RegisterUid);
                Optional(statement, 4, record.SessionUid);
                SecurityRowStamp.BindUid(statement, 5, record.ReturnUid);
                raw.sqlite3_bind_text(statement, 6, number);
                raw.sqlite3_bind_text(statement, 7, record.Reason);
                SecurityRowStamp.BindUid(statement, 8, record.UserUid);
                Optional(statement, 9, record.ApproverUid);
                raw.sqlite3_bind_int(statement, 10, record.WasClosedSession ? 1 : 0);
                raw.sqlite3_bind_int64(statement, 11, record.Total.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 12, record.Tax.ScaledUnits);
                raw.sqlite3_bind_int(statement, 13, instant.BusinessDay.DayNumber);
                SaleDocumentRows.BindDeviceAndTime(statement, 14, terminal.DeviceOrdinal, timestamps);
            }));

        // What the return credited to the customer's open account is charged back.
        if (original.SettledToKhata.ScaledUnits > 0 && original.CustomerUid != Guid.Empty)
        {
            var entryUid = ids.NewId();
            rows.Add(new(
                """
                INSERT INTO party_ledger (
                  uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
                  description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
                  sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, 0, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, entryUid);
                    raw.sqlite3_bind_int(statement, 2, (int)PartyKind.Customer);
                    SecurityRowStamp.BindUid(statement, 3, original.CustomerUid);
                    raw.sqlite3_bind_int(statement, 4, (int)LedgerEntryType.DebitNote);
                    raw.sqlite3_bind_int(statement, 5, (int)NumberedDocumentType.SalesReturn);
                    SecurityRowStamp.BindUid(statement, 6, record.Uid);
                    raw.sqlite3_bind_text(statement, 7, number);
                    raw.sqlite3_bind_text(statement, 8, record.Reason);
                    raw.sqlite3_bind_int64(statement, 9, original.SettledToKhata.ScaledUnits);
                    SecurityRowStamp.BindUid(statement, 10, record.BranchUid);
                    SecurityRowStamp.BindUid(statement, 11, record.UserUid);
                    SaleDocumentRows.BindDeviceAndTime(statement, 12, terminal.DeviceOrdinal, timestamps);
                }));
        }

        // The store credit the return issued is revoked in full (the rules proved none is spent).
        foreach (var voucher in ReturnVoidRuleChecks.IssuedBy(connection, record.ReturnUid))
        {
            rows.Add(StoreCreditRows.Entry(
                ids.NewId(), voucher.IssueUid, StoreCreditDirection.Revoked,
                TalroVia.Core.Monetary.Money.FromScaledUnits(voucher.AmountScaled, record.Total.Currency),
                record.Uid, number, record.UserUid, instant.BusinessDay, terminal.DeviceOrdinal, instant.OccurredAtUtc));
        }

        // The return's own journal is mirrored, as a sale's void mirrors the sale's.
        rows.AddRange(VoidDocumentService.MirroredJournal(connection, ids, terminal, (int)NumberedDocumentType.SalesReturn,
            record.ReturnUid, LedgerSourceTypes.ReturnVoid, record.Uid, record.BranchUid, record.Total.Currency, "return void", instant));
        // What the return took back of the salespeople's commission is given back to them.
        rows.AddRange(SalespersonCommission.CommissionRows.ForUndoneReturn(
            connection, record.ReturnUid, record.Uid, ids.NewId, instant, terminal.DeviceOrdinal));
        rows.Add(new(TalroVia.Persistence.Sync.SalesDocumentEffects.ReturnVoidedSerial, statement => SecurityRowStamp.BindUid(statement, 1, record.ReturnUid)));
    }

    private static void Optional(sqlite3_stmt statement, int index, Guid uid) =>
        CatalogRead.BindNullableUid(statement, index, uid == Guid.Empty ? null : uid);
}
