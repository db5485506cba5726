using TalroVia.Application.Finance;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Card settlements as rows. Each waiting batch claims the card ledger lines it covers, so the same
/// charges are never counted twice.
/// </summary>
public sealed class SqliteCardSettlementStore : ICardSettlementStore
{
    private const string SelectRow = """
        SELECT s.uid, s.card_account_uid, s.card_account_name, s.bank_account_uid, s.bank_account_name,
               s.sale_day, s.due_day, s.gross_e4, s.fee_e4, s.fee_hundredths, s.status, s.reason, s.transfer_uid,
               coalesce((SELECT t.document_number FROM account_transfer t WHERE t.uid = s.transfer_uid), ''),
               s.settled_day
        FROM card_settlement s
        """;

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;
    private readonly Currency currency;
    private readonly Guid branchUid;

    public SqliteCardSettlementStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence,
        int deviceOrdinal, Currency currency, Guid branchUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.branchUid = branchUid;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// The charges on this card's ledger that no settlement claims, still inside the transfer window.
    /// Claiming is recorded in the settlement item table rather than as a flag on the ledger line.
    /// </summary>
    public IReadOnlyList<UnsettledLeg> UnsettledLegs(FinancialAccount card, DateOnly upToDay)
    {
        ArgumentNullException.ThrowIfNull(card);
        return writer.Read(connection => CatalogRead.Many(connection, """
            SELECT l.uid, l.business_day, l.debit_e4 - l.credit_e4
            FROM financial_ledger l
            WHERE (l.account_uid = ?1 OR (l.account_uid IS NULL AND ?2 = 1 AND l.account_code = ?3))
              AND l.source_type NOT IN (?4, ?5, ?6)
              AND l.business_day <= ?7
              AND l.business_day >= coalesce((SELECT a.settle_from_day FROM financial_account a WHERE a.uid = ?1), 0)
              AND NOT EXISTS (SELECT 1 FROM card_settlement_item i WHERE i.ledger_uid = l.uid)
            ORDER BY l.business_day, l.occurred_at_utc, l.uid;
            """, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, card.Uid);
            raw.sqlite3_bind_int(statement, 2, MoneyAccountReads.OwnsLegacyLines(card) ? 1 : 0);
            raw.sqlite3_bind_int(statement, 3, card.Code);
            raw.sqlite3_bind_int(statement, 4, LedgerSourceTypes.AccountOpening);
            raw.sqlite3_bind_int(statement, 5, LedgerSourceTypes.PurgeOpening);
            raw.sqlite3_bind_int(statement, 6, LedgerSourceTypes.PurgeOpening);
            raw.sqlite3_bind_int(statement, 7, upToDay.DayNumber);
        }, statement => new UnsettledLeg(
            Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
            DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 1)),
            raw.sqlite3_column_int64(statement, 2))));
    }

    /// <summary>
    /// Writes the settlement and claims its ledger lines in one transaction. Returns false, writing nothing,
    /// when any of those lines is already claimed by another settlement.
    /// </summary>
    public bool Create(CardSettlementWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var timestamps = stamp.Take();
        return writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock before the claim checks, so no other writer can claim
            // the same ledger lines between the check and the inserts below.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                foreach (var ledgerUid in write.LedgerUids)
                {
                    // One claimed line rejects the whole batch and rolls back before the
                    // settlement row exists, so a batch is never created with only some of its
                    // charges.
                    if (IsClaimed(connection, ledgerUid))
                    {
                        SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                        return false;
                    }
                }
                SecurityRowStamp.Execute(connection, """
                    INSERT INTO card_settlement (
                      uid, card_account_uid, card_account_name, bank_account_uid, bank_account_name,
                      sale_day, due_day, gross_e4, fee_e4, fee_hundredths, status, reason,
                      transfer_uid, actor_uid, branch_uid, settled_day,
                      device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                    VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, 1, 0, NULL, ?11, ?12, NULL,
                            ?13, ?14, ?15, ?16, ?17, ?18);
                    """, statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, write.Uid);
                    SecurityRowStamp.BindUid(statement, 2, write.Card.Uid);
                    raw.sqlite3_bind_text(statement, 3, write.Card.Name);
                    SecurityRowStamp.BindUid(statement, 4, write.Bank.Uid);
                    raw.sqlite3_bind_text(statement, 5, write.Bank.Name);
                    raw.sqlite3_bind_int(statement, 6, write.SaleDay.DayNumber);
                    raw.sqlite3_bind_int(statement, 7, write.DueDay.DayNumber);
                    raw.sqlite3_bind_int64(statement, 8, write.Gross.ScaledUnits);
                    raw.sqlite3_bind_int64(statement, 9, write.Fee.ScaledUnits);
                    raw.sqlite3_bind_int(statement, 10, write.FeeHundredths);
                    SecurityRowStamp.BindUid(statement, 11, write.ActorUid);
                    SecurityRowStamp.BindUid(statement, 12, branchUid);
                    stamp.BindDeviceAndTime(statement, 13, timestamps);
                });
                // Each item row claims one ledger line for this settlement. UnsettledLegs excludes
                // any line found here, so after commit these charges stop being offered.
                foreach (var ledgerUid in write.LedgerUids)
                {
                    SecurityRowStamp.Execute(connection,
                        "INSERT INTO card_settlement_item (ledger_uid, settlement_uid) VALUES (?1, ?2);",
                        statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, ledgerUid);
                            SecurityRowStamp.BindUid(statement, 2, write.Uid);
                        });
                }
                SqliteCall.Execute(connection.Handle, "COMMIT;");
                return true;
            }
            catch
            {
                // Any failure inside the transaction rolls back both the settlement row and its
                // claims before rethrowing, so no half-written batch or orphan claim is left.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();
    }

    public CardSettlementRecord? Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        SelectRow + " WHERE s.uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow));

    public IReadOnlyList<CardSettlementRecord> Waiting() => writer.Read(connection => CatalogRead.Many(connection,
        SelectRow + " WHERE s.status = 1 ORDER BY s.due_day, s.sale_day, s.uid;", null, ReadRow));

    public IReadOnlyList<CardSettlementRecord> Recent(int limit) => writer.Read(connection => CatalogRead.Many(connection,
        SelectRow + " WHERE s.status IN (2, 3) ORDER BY s.occurred_at_utc DESC, s.uid DESC LIMIT ?1;",
        statement => raw.sqlite3_bind_int(statement, 1, Math.Max(1, limit)), ReadRow));

    public void NoteReason(Guid uid, CardSettlementReason reason) => writer.Submit(connection =>
    {
        SecurityRowStamp.Execute(connection,
            "UPDATE card_settlement SET reason = ?2 WHERE uid = ?1 AND status = 1;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_int(statement, 2, (int)reason);
            });
        // This returns true even when no row matched, because a missing or closed batch is
        // silently left unchanged.
        return true;
    }).GetAwaiter().GetResult();

    public bool Skip(Guid uid, Guid actorUid, DateOnly day) => writer.Submit(connection =>
    {
        SecurityRowStamp.Execute(connection,
            "UPDATE card_settlement SET status = 3, actor_uid = ?2, settled_day = ?3 WHERE uid = ?1 AND status = 1;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                SecurityRowStamp.BindUid(statement, 2, actorUid);
                raw.sqlite3_bind_int(statement, 3, day.DayNumber);
            });
        // A false result means the batch was not waiting, or no batch has that uid.
        return raw.sqlite3_changes(connection.Handle) == 1;
    }).GetAwaiter().GetResult();

    /// <summary>
    /// Marked inside the same write that posts the transfer, because that is the movement the settled money
    /// becomes: the fee is only known once the transfer calculates it, and a settlement that said "covered"
    /// while the flow that was supposed to restore it failed would hide money from the next day's batch.
    /// </summary>
    internal static bool MarkSettled(DatastoreConnection connection, Guid settlementUid, Guid transferUid, Guid actorUid,
        long amountE4, long feeE4, DateOnly day)
    {
        // Settles only a waiting row whose gross equals amount plus fee, so a transfer for part of
        // the batch changes nothing and the batch stays waiting. For example, a gross of 1,000,000
        // scaled units settles with amount 985,000 and fee 15,000, but not with amount 500,000.
        SecurityRowStamp.Execute(connection, """
            UPDATE card_settlement
            SET status = 2, transfer_uid = ?2, actor_uid = ?3, fee_e4 = ?4, settled_day = ?5, reason = 0
            WHERE uid = ?1 AND status = 1 AND gross_e4 = ?6 + ?4;
            """, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, settlementUid);
            SecurityRowStamp.BindUid(statement, 2, transferUid);
            SecurityRowStamp.BindUid(statement, 3, actorUid);
            raw.sqlite3_bind_int64(statement, 4, feeE4);
            raw.sqlite3_bind_int(statement, 5, day.DayNumber);
            raw.sqlite3_bind_int64(statement, 6, amountE4);
        });
        // One changed row means this call settled it. Zero means it was already settled or
        // skipped, was never waiting, or the amounts did not add up to the gross.
        return raw.sqlite3_changes(connection.Handle) == 1;
    }

    /// <summary>
    /// Without this precondition a transfer whose leg names this settlement but whose amount is half of it
    /// changed nothing, and the waiting batch stayed waiting. SQLite cannot say which predicate matched,
    /// so the caller asks before posting rather than after.
    /// </summary>
    internal static bool IsWaitingFor(DatastoreConnection connection, Guid settlementUid, long takingsE4)
    {
        using var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT 1 FROM card_settlement WHERE uid = ?1 AND status = 1 AND gross_e4 = ?2;");
        SecurityRowStamp.BindUid(statement, 1, settlementUid);
        raw.sqlite3_bind_int64(statement, 2, takingsE4);
        return SqliteCall.Step(statement, connection.Handle);
    }

    private static bool IsClaimed(DatastoreConnection connection, Guid ledgerUid)
    {
        using var statement = SqliteCall.PrepareForRead(connection.Handle,
            "SELECT 1 FROM card_settlement_item WHERE ledger_uid = ?1;");
        SecurityRowStamp.BindUid(statement, 1, ledgerUid);
        return SqliteCall.Step(statement, connection.Handle);
    }

    private CardSettlementRecord ReadRow(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
        raw.sqlite3_column_text(statement, 2).utf8_to_string(),
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 3)),
        raw.sqlite3_column_text(statement, 4).utf8_to_string(),
        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 5)),
        DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 6)),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), currency),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 8), currency),
        raw.sqlite3_column_int(statement, 9),
        (CardSettlementStatus)raw.sqlite3_column_int(statement, 10),
        (CardSettlementReason)raw.sqlite3_column_int(statement, 11),
        CatalogRead.NullableUid(statement, 12),
        raw.sqlite3_column_text(statement, 13).utf8_to_string(),
        SecurityRowStamp.ReadNullableInt(statement, 14) is { } settledDay
            ? DateOnly.FromDayNumber(settledDay) : null);
}
