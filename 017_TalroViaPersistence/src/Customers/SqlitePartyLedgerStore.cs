/*
 * Keeps the customer and supplier party ledger in SQLite. Each write method runs one BEGIN
 * IMMEDIATE transaction through FinalisationTransaction.Write, the journal-bearing ones adding
 * rows from LedgerRows.For. Every write then calls Queue, which sends customer entries to the
 * branch network only when an oplog writer and id generator were given. AppendReversal copies the
 * original's financial_ledger legs with sides exchanged and declines a second reversal of the same
 * entry. Reads sum debits and credits at query time: a page of entries, the net before an instant,
 * a balance, the largest outstanding balances and the outstanding total.
 */
using SQLitePCL;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Customers;

/// <summary>
/// The party ledger (<c>party_ledger</c>): one signed book for customers and suppliers alike, debit what the
/// party owes the shop, credit what the shop owes the party. An entry is never changed; a correction is an
/// entry of its own that names what it corrects. Balances are summed at every read, never stored.
/// </summary>
public sealed class SqlitePartyLedgerStore : IPartyLedgerStore
{
    /// <summary>
    /// The order here is the ordinal order ReadRow reads, 0 through 11.
    /// </summary>
    private const string Columns = """
        uid, party_uid, party_kind, entry_type, document_uid, document_number, description, debit_e4, credit_e4,
        occurred_at_utc, branch_uid, user_uid
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>
    /// Null when no clock was given; Stamp then uses the entry's own time for both clock readings.
    /// </summary>
    private readonly SecurityRowStamp? stamp;
    private readonly int deviceOrdinal;
    private readonly OplogWriter? oplog;
    /// <summary>
    /// Queue needs both oplog and ids; with either missing, nothing is queued.
    /// </summary>
    private readonly IIdGenerator? ids;

    /// <summary>
    /// Without a clock an entry is stamped with its own time alone; with one, its rows carry the device's
    /// clock readings as every other document does. With an <paramref name="oplog"/> and <paramref name="ids"/>,
    /// a customer's standalone entry travels to the branch network as a khata document.
    /// </summary>
    public SqlitePartyLedgerStore(DatastoreWriter writer, Currency currency, IClock? clock = null,
        Func<TimeConfidence>? confidence = null, int deviceOrdinal = 0, OplogWriter? oplog = null, IIdGenerator? ids = null)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        this.deviceOrdinal = deviceOrdinal;
        this.oplog = oplog;
        this.ids = ids;
        // A missing confidence delegate defaults to Unknown.
        stamp = clock is null ? null : new SecurityRowStamp(clock, confidence ?? (static () => TimeConfidence.Unknown), deviceOrdinal);
    }

    /// <inheritdoc />
    public void Append(PartyLedgerEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The entry's OccurredAtUtc is kept; with a clock, the system clock, monotonic and
        // confidence readings come from the device.
        var timestamps = Stamp(entry.OccurredAtUtc);
        // The submitted task is waited on synchronously, so Append blocks until the write commits
        // or throws.
        writer.Submit(connection => InTransaction(connection, () =>
        {
            // A standalone entry is stored with no document type.
            FinalisationTransaction.Write(connection, EntryRow(entry, null, timestamps));
            // The business day here is the UTC date of OccurredAtUtc, not one taken from a
            // business-day calendar.
            Queue(connection, entry, null, DateOnly.FromDateTime(entry.OccurredAtUtc.UtcDateTime));
            return true;
        })).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void Append(
        PartyLedgerEntry entry, LedgerJournal journal, IReadOnlyList<Guid> postingUids, NumberedDocumentType sourceType,
        DateOnly businessDay)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(postingUids);
        var timestamps = Stamp(entry.OccurredAtUtc);
        // Rows are built before the transaction: the entry row first, then the journal rows, which
        // take their uids from postingUids.
        var rows = new List<FinalisationRow> { EntryRow(entry, sourceType, timestamps) };
        rows.AddRange(LedgerRows.For(journal, postingUids, sourceType, entry.Uid, entry.BranchUid, deviceOrdinal,
            entry.OccurredAtUtc, businessDay, timestamps.SystemClockUtc, timestamps.Monotonic, timestamps.Confidence));
        writer.Submit(connection => InTransaction(connection, () =>
        {
            foreach (var row in rows)
            {
                FinalisationTransaction.Write(connection, row);
            }

            Queue(connection, entry, null, businessDay);
            return true;
        })).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public bool AppendReversal(PartyLedgerEntry reversal, NumberedDocumentType postedUnder, DateOnly businessDay, Func<Guid> newId)
    {
        ArgumentNullException.ThrowIfNull(reversal);
        ArgumentNullException.ThrowIfNull(newId);
        // A reversal's DocumentUid is the uid of the entry it reverses.
        if (reversal.DocumentUid is not { } original)
        {
            throw new ArgumentException("A reversal names the entry it reverses.", nameof(reversal));
        }

        var timestamps = Stamp(reversal.OccurredAtUtc);
        return writer.Submit(connection => InTransaction(connection, () =>
        {
            // Inside the write: a reversal of the same entry that landed first wins, and this one is
            // not written.
            if (CatalogRead.Count(connection, "SELECT count(*) FROM party_ledger WHERE document_uid = ?1 AND uid <> ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, original)) > 0)
            {
                return false;
            }

            // The original's own journal, each leg with its sides exchanged.
            var legs = CatalogRead.Many(connection,
                "SELECT account_code, coalesce(debit_e4, 0), coalesce(credit_e4, 0), coalesce(description, ''), account_uid FROM financial_ledger WHERE source_uid = ?1 AND source_type = ?2 ORDER BY uid;",
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, original);
                    raw.sqlite3_bind_int(statement, 2, (int)postedUnder);
                },
                statement => new LedgerPosting(
                    raw.sqlite3_column_int(statement, 0),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 2), currency),
                    Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency),
                    Text(statement, 3),
                    CatalogRead.NullableUid(statement, 4)));
            // The reversal entry is stored with postedUnder as its document type, and its journal
            // rows take fresh ids from newId.
            FinalisationTransaction.Write(connection, EntryRow(reversal, postedUnder, timestamps));
            foreach (var row in LedgerRows.For(new LedgerJournal(legs), [.. legs.Select(_ => newId())], postedUnder, reversal.Uid,
                         reversal.BranchUid, deviceOrdinal, reversal.OccurredAtUtc, businessDay, timestamps.SystemClockUtc,
                         timestamps.Monotonic, timestamps.Confidence))
            {
                FinalisationTransaction.Write(connection, row);
            }

            // The original's uid travels as the reversed entry of the khata item.
            Queue(connection, reversal, original, businessDay);
            return true;
        })).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A customer's standalone entry as the khata document it travels under, when the store was given the
    /// branch network's writer; a supplier's entry travels with the purchasing document that wrote it.
    /// </summary>
    private void Queue(DatastoreConnection connection, PartyLedgerEntry entry, Guid? reverses, DateOnly businessDay)
    {
        // Supplier entries, and stores built without an oplog writer or id generator, skip
        // replication.
        if (oplog is null || ids is null || entry.Kind != PartyKind.Customer)
        {
            return;
        }

        // The khata item is queued under OperationKey.None, on the same connection as the entry.
        SalesDocumentReplication.QueueKhata(connection, oplog, ids, new DocumentOperation(OperationKey.None, null!),
            new KhataDocumentRoot(entry.Uid, entry.PartyUid, (int)entry.EntryType, reverses, entry.DocumentNumber ?? string.Empty, businessDay),
            entry.OccurredAtUtc, deviceOrdinal);
    }

    /// <inheritdoc />
    public (IReadOnlyList<PartyLedgerEntry> Entries, bool HasMore) Read(KhataQuery query, PartyKind kind = default)
    {
        // A negative limit reads as zero. One extra row is fetched to detect more: with limit 50,
        // up to 51 rows are read, and 51 returned means 50 are kept and HasMore is true.
        var limit = Math.Max(0, query.Limit);
        var entries = writer.Read(connection => CatalogRead.Many(connection,
            FormattableString.Invariant($"""
                SELECT {Columns} FROM party_ledger
                WHERE party_uid = ?1 AND party_kind = ?2
                  AND (?3 IS NULL OR occurred_at_utc >= ?3) AND (?4 IS NULL OR occurred_at_utc < ?4)
                ORDER BY occurred_at_utc, uid
                LIMIT ?5;
                """),
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, query.PartyUid);
                raw.sqlite3_bind_int(statement, 2, (int)kind);
                // From is inclusive and To exclusive; a null bound drops that side of the filter.
                SecurityRowStamp.BindNullableInstant(statement, 3, query.From);
                SecurityRowStamp.BindNullableInstant(statement, 4, query.To);
                raw.sqlite3_bind_int64(statement, 5, (long)limit + 1);
            },
            ReadRow));
        return entries.Count > limit ? ([.. entries.Take(limit)], true) : (entries, false);
    }

    /// <inheritdoc />
    public Money NetBefore(Guid partyUid, DateTimeOffset? before, PartyKind kind = default) => writer.Read(connection =>
        Money.FromScaledUnits(CatalogRead.One(connection,
            """
            SELECT coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0) FROM party_ledger
            WHERE party_uid = ?1 AND party_kind = ?2 AND (?3 IS NULL OR occurred_at_utc < ?3);
            """,
            statement =>
            {
                // Net is debits minus credits, positive when the party owes the shop. Entries at
                // exactly before are excluded, and a null before sums every entry.
                SecurityRowStamp.BindUid(statement, 1, partyUid);
                raw.sqlite3_bind_int(statement, 2, (int)kind);
                SecurityRowStamp.BindNullableInstant(statement, 3, before);
            },
            statement => raw.sqlite3_column_int64(statement, 0)), currency));

    /// <inheritdoc />
    public LedgerBalance BalanceOf(Guid partyUid, PartyKind kind = default) =>
        LedgerBalance.FromNet(NetBefore(partyUid, null, kind));

    /// <inheritdoc />
    public IReadOnlyList<(Guid PartyUid, LedgerBalance Balance)> OutstandingBalances(int limit, PartyKind kind = default) =>
        writer.Read(connection => CatalogRead.Many(connection,
            """
            SELECT party_uid, sum(debit_e4) - sum(credit_e4) AS net FROM party_ledger
            WHERE party_kind = ?1 AND party_uid IS NOT NULL
            GROUP BY party_uid
            HAVING net <> 0
            ORDER BY abs(net) DESC, party_uid
            LIMIT ?2;
            """,
            statement =>
            {
                // Parties netting to zero are left out; the rest are ordered by balance size
                // either way, then by uid. A negative limit reads as zero.
                raw.sqlite3_bind_int(statement, 1, (int)kind);
                raw.sqlite3_bind_int64(statement, 2, Math.Max(0, limit));
            },
            statement => (CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
                LedgerBalance.FromNet(Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 1), currency)))));

    /// <summary>
    /// What is owed across the kind's parties: for customers what they owe the shop, for suppliers what
    /// the shop owes them. A party leaning the other way adds nothing.
    /// </summary>
    public Money OutstandingTotal(PartyKind kind = default) => writer.Read(connection =>
        Money.FromScaledUnits(CatalogRead.One(connection,
            """
            SELECT coalesce(sum(CASE WHEN ?2 * net > 0 THEN ?2 * net ELSE 0 END), 0)
            FROM (SELECT sum(debit_e4) - sum(credit_e4) AS net FROM party_ledger WHERE party_kind = ?1 GROUP BY party_uid);
            """,
            statement =>
            {
                // The multiplier flips supplier nets, so a supplier the shop owes counts positive.
                // Example: a supplier net of -80.00 adds 80.00, while a customer net of -80.00
                // (credit held) adds nothing.
                raw.sqlite3_bind_int(statement, 1, (int)kind);
                raw.sqlite3_bind_int(statement, 2, kind == PartyKind.Supplier ? -1 : 1);
            },
            statement => raw.sqlite3_column_int64(statement, 0)), currency));

    /// <summary>
    /// Without a clock, both clock readings are the entry's own time, with default monotonic
    /// readings and Unknown confidence.
    /// </summary>
    private DocumentTimestamps Stamp(DateTimeOffset occurredAtUtc) => stamp is null
        ? new DocumentTimestamps(occurredAtUtc, occurredAtUtc, default, TimeConfidence.Unknown)
        : stamp.Take() with { OccurredAtUtc = occurredAtUtc };

    /// <summary>
    /// Returns the insert as a FinalisationRow for the caller to write inside its transaction; a
    /// null document number or description is stored as an empty string.
    /// </summary>
    private FinalisationRow EntryRow(PartyLedgerEntry entry, NumberedDocumentType? documentType, DocumentTimestamps timestamps) => new(
        """
        INSERT INTO party_ledger (
          uid, party_kind, party_uid, entry_type, document_type, document_uid, document_number,
          description, debit_e4, credit_e4, branch_uid, user_uid, device_ordinal, occurred_at_utc,
          sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18);
        """,
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, entry.Uid);
            raw.sqlite3_bind_int(statement, 2, (int)entry.Kind);
            SecurityRowStamp.BindUid(statement, 3, entry.PartyUid);
            raw.sqlite3_bind_int(statement, 4, (int)entry.EntryType);
            if (documentType is { } type)
            {
                raw.sqlite3_bind_int(statement, 5, (int)type);
            }
            else
            {
                raw.sqlite3_bind_null(statement, 5);
            }

            CatalogRead.BindNullableUid(statement, 6, entry.DocumentUid);
            raw.sqlite3_bind_text(statement, 7, entry.DocumentNumber ?? string.Empty);
            raw.sqlite3_bind_text(statement, 8, entry.Description ?? string.Empty);
            raw.sqlite3_bind_int64(statement, 9, entry.Debit.ScaledUnits);
            raw.sqlite3_bind_int64(statement, 10, entry.Credit.ScaledUnits);
            SecurityRowStamp.BindUid(statement, 11, entry.BranchUid);
            SecurityRowStamp.BindUid(statement, 12, entry.UserUid);
            // Fills the device and time columns 13 through 18.
            SaleDocumentRows.BindDeviceAndTime(statement, 13, deviceOrdinal, timestamps);
        });

    /// <summary>
    /// occurred_at_utc is stored as microseconds. Null uids read as Guid.Empty, except the document
    /// uid, which stays nullable.
    /// </summary>
    private PartyLedgerEntry ReadRow(sqlite3_stmt statement) => new(
        CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
        CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
        (PartyKind)raw.sqlite3_column_int(statement, 2),
        (LedgerEntryType)raw.sqlite3_column_int(statement, 3),
        CatalogRead.NullableUid(statement, 4),
        Text(statement, 5),
        Text(statement, 6),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 7), currency),
        Money.FromScaledUnits(raw.sqlite3_column_int64(statement, 8), currency),
        SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 9)),
        CatalogRead.NullableUid(statement, 10) ?? Guid.Empty,
        CatalogRead.NullableUid(statement, 11) ?? Guid.Empty);

    /// <summary>
    /// A NULL column reads as an empty string.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? string.Empty : raw.sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// A normal return commits, including AppendReversal's false, which has written nothing; any
    /// exception rolls back and rethrows.
    /// </summary>
    private static T InTransaction<T>(DatastoreConnection connection, Func<T> work)
    {
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            var result = work();
            SqliteCall.Execute(connection.Handle, "COMMIT;");
            return result;
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }
    }
}
