using TalroVia.Application.Finance;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Turns an asserted journal into the <c>financial_ledger</c> rows a writer runs inside
/// its own transaction: one row per posting, each under the uid the caller drew for it,
/// every row stamped with the same source, branch, device and instant.
/// </summary>
internal static class LedgerRows
{
    private const string InsertSql = """
        INSERT INTO financial_ledger (
          uid, account_code, debit_e4, credit_e4, source_type, source_uid, branch_uid, description,
          business_day, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks,
          time_confidence, account_uid)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16);
        """;

    /// <summary>The rows of a numbered document's journal; the document type is its source type.</summary>
    internal static IReadOnlyList<FinalisationRow> For(
        LedgerJournal journal, IReadOnlyList<Guid> ledgerUids, NumberedDocumentType documentType,
        Guid sourceUid, Guid branchUid, int deviceOrdinal, DateTimeOffset occurredAtUtc, DateOnly businessDay,
        DateTimeOffset systemClockUtc, MonotonicReading monotonic, TimeConfidence confidence) =>
        Described(journal, ledgerUids, (int)documentType, sourceUid, branchUid, deviceOrdinal,
            occurredAtUtc, businessDay, systemClockUtc, monotonic, confidence);

    /// <summary>
    /// The journal of each stock document among the recorded entries, under the document's own source type: opening
    /// stock (or its void) into inventory against equity, any other change by the cost it moved against stock
    /// write-offs. A document whose movements net to nothing, such as a transfer moving stock between its own places,
    /// posts nothing.
    /// </summary>
    internal static List<FinalisationRow> ForStock(DatastoreConnection connection, IReadOnlyList<StockLedgerEntry> entries,
        IIdGenerator ids, Guid branchUid, int deviceOrdinal, StockMovementInstant instant)
    {
        var rows = new List<FinalisationRow>();
        foreach (var document in entries.GroupBy(entry => (entry.SourceType, entry.SourceUid)))
        {
            var cost = document.Skip(1).Aggregate(document.First().CostEffect, (sum, entry) => sum + entry.CostEffect);
            var journal = document.All(entry => entry.Reason == MovementReason.OpeningStock
                    || entry.CorrectsUid is { } corrected && CatalogRead.Count(connection,
                        "SELECT count(*) FROM stock_ledger WHERE uid = ?1 AND reason = ?2;", statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, corrected);
                            raw.sqlite3_bind_int(statement, 2, (int)MovementReason.OpeningStock);
                        }) > 0)
                ? SalesPostings.Opening(1300, cost)
                : SalesPostings.StockAdjustment(-cost);
            rows.AddRange(Described(journal, [.. journal.Lines.Select(_ => ids.NewId())], (int)document.Key.SourceType,
                document.Key.SourceUid, branchUid, deviceOrdinal, instant.OccurredAtUtc, instant.BusinessDay,
                instant.Timestamps.SystemClockUtc, instant.Timestamps.Monotonic, instant.Timestamps.Confidence));
        }

        return rows;
    }

    /// <summary>The rows of a journal under an explicit ledger source type, each carrying its posting's description.</summary>
    internal static IReadOnlyList<FinalisationRow> Described(
        LedgerJournal journal, IReadOnlyList<Guid> ledgerUids, int sourceType,
        Guid sourceUid, Guid branchUid, int deviceOrdinal, DateTimeOffset occurredAtUtc, DateOnly businessDay,
        DateTimeOffset systemClockUtc, MonotonicReading monotonic, TimeConfidence confidence)
    {
        ArgumentNullException.ThrowIfNull(ledgerUids);
        var lines = journal.Lines;
        if (ledgerUids.Count < lines.Count)
        {
            throw new ArgumentException("One ledger uid is needed for each posting.", nameof(ledgerUids));
        }

        var session = new byte[16];
        monotonic.Session.WriteBytes(session);
        var rows = new List<FinalisationRow>(lines.Count);
        for (var index = 0; index < lines.Count; index++)
        {
            var posting = lines[index];
            var uid = ledgerUids[index];
            rows.Add(new FinalisationRow(InsertSql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_int(statement, 2, posting.AccountCode);
                raw.sqlite3_bind_int64(statement, 3, posting.Debit.ScaledUnits);
                raw.sqlite3_bind_int64(statement, 4, posting.Credit.ScaledUnits);
                raw.sqlite3_bind_int(statement, 5, sourceType);
                SecurityRowStamp.BindUid(statement, 6, sourceUid);
                SecurityRowStamp.BindUid(statement, 7, branchUid);
                raw.sqlite3_bind_text(statement, 8, posting.Description ?? string.Empty);
                raw.sqlite3_bind_int(statement, 9, businessDay.DayNumber);
                raw.sqlite3_bind_int(statement, 10, deviceOrdinal);
                raw.sqlite3_bind_int64(statement, 11, SecurityRowStamp.ToMicroseconds(occurredAtUtc));
                raw.sqlite3_bind_int64(statement, 12, SecurityRowStamp.ToMicroseconds(systemClockUtc));
                raw.sqlite3_bind_blob(statement, 13, session);
                raw.sqlite3_bind_int64(statement, 14, monotonic.Elapsed.Ticks / 10L);
                raw.sqlite3_bind_int(statement, 15, (int)confidence);
                CatalogRead.BindNullableUid(statement, 16, posting.AccountUid);
            }));
        }

        return rows;
    }
}
