/*
 * Records drawer cash movements and answers session totals and filtered lists built from them.
 * Both Append overloads write through Insert, which takes the device and timing columns from the
 * stamp but keeps the movement's own occurred time. The overload with a journal also writes the
 * ledger rows, inside one write transaction. Reads run through the writer's Read and map each row
 * with ReadRow in the store's currency. Matching and CountMatching share one WHERE clause and one
 * binder, so a count agrees with the list it describes.
 */
using TalroVia.Application.Finance;
using TalroVia.Application.Payments;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Finance;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Cash put into or taken out of a drawer outside a sale, in <c>cash_movement</c>. A movement is
/// never changed: a mistake is undone by a reversing movement that names it. A posted movement
/// lands with its ledger legs (source type <see cref="LedgerSourceType"/>) in one transaction.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed class SqliteCashMovementStore : ICashMovementStore
{
    /// <summary>The ledger's source type for a drawer movement, as the money-account statements read it back.</summary>
    internal const int LedgerSourceType = 21;

    /// <summary>
    /// Twelve columns, in the order ReadRow's indexes 0 to 11 assume; the insert's device and
    /// timing columns other than occurred_at_utc are not read back.
    /// </summary>
    private const string Columns =
        "uid, branch_uid, register_uid, session_uid, direction, amount_e4, reason, note, user_uid, approver_uid, reverses_uid, occurred_at_utc";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// The currency given to every amount that ReadRow reads; the amount column holds only scaled
    /// units.
    /// </summary>
    private readonly Currency currency;
    private readonly SecurityRowStamp stamp;
    /// <summary>
    /// Kept for the ledger rows, which take the device ordinal directly as well as through the
    /// stamp.
    /// </summary>
    private readonly int deviceOrdinal;

    public SqliteCashMovementStore(DatastoreWriter writer, Currency currency, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.writer = writer;
        this.currency = currency;
        this.deviceOrdinal = deviceOrdinal;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public void Append(CashMovement movement)
    {
        ArgumentNullException.ThrowIfNull(movement);
        // The single-row insert below runs without an explicit transaction, so it commits on its
        // own.
        var timestamps = stamp.Take();
        // Blocks until the writer has run the insert; GetResult rethrows any failure here, at the
        // caller.
        writer.Submit(connection =>
        {
            Insert(connection, movement, timestamps);
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>Records the movement with its ledger legs, in one transaction: neither lands without the other.</summary>
    public void Append(CashMovement movement, LedgerJournal journal, IReadOnlyList<Guid> postingUids, DateOnly businessDay)
    {
        ArgumentNullException.ThrowIfNull(movement);
        ArgumentNullException.ThrowIfNull(postingUids);
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock up front, so the movement and its ledger legs commit
            // together or not at all.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                Insert(connection, movement, timestamps);
                // The ledger rows are derived from the journal and the posting uids and tagged
                // with the drawer source type and the movement's uid and branch, so statements can
                // trace each leg back to its movement.
                foreach (var row in LedgerRows.Described(journal, postingUids, LedgerSourceType, movement.Uid, movement.BranchUid,
                    deviceOrdinal, timestamps.OccurredAtUtc, businessDay, timestamps.SystemClockUtc, timestamps.Monotonic, timestamps.Confidence))
                {
                    FinalisationTransaction.Write(connection, row);
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // A failure in the movement or in any leg discards both, and the exception reaches
                // the caller through GetResult.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>The movement, or null when none has the uid.</summary>
    public CashMovement Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM cash_movement WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow))!;

    /// <inheritdoc />
    public IReadOnlyList<CashMovement> ForSession(Guid sessionUid, int limit = int.MaxValue) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM cash_movement WHERE session_uid = ?1 ORDER BY occurred_at_utc, uid LIMIT ?2;"),
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, sessionUid);
            // A zero or negative limit means no limit, because long.MaxValue is bound instead.
            // Rows come oldest first, with uid breaking ties.
            sqlite3_bind_int64(statement, 2, limit > 0 ? limit : long.MaxValue);
        },
        ReadRow));

    /// <inheritdoc />
    public Money NetFor(Guid sessionUid, Currency currency)
    {
        // For example, 500.00 put in and 200.00 taken out gives 300.00, and a session with no
        // movements gives zero.
        var (into, outOf) = TotalsFor(sessionUid, currency);
        return into - outOf;
    }

    /// <summary>What went into the drawer and what came out of it in the session, in that order.</summary>
    public (Money, Money) TotalsFor(Guid sessionUid, Currency currency) => writer.Read(connection =>
    {
        // Each CASE has no ELSE, so rows of the other direction add NULL, which sum skips;
        // coalesce turns the NULL sum of a direction with no rows into 0.
        var totals = CatalogRead.One(connection, """
            SELECT coalesce(sum(CASE WHEN direction = ?2 THEN amount_e4 END), 0), coalesce(sum(CASE WHEN direction = ?3 THEN amount_e4 END), 0)
            FROM cash_movement WHERE session_uid = ?1;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, sessionUid);
                sqlite3_bind_int(statement, 2, (int)CashDirection.In);
                sqlite3_bind_int(statement, 3, (int)CashDirection.Out);
            },
            statement => (sqlite3_column_int64(statement, 0), sqlite3_column_int64(statement, 1)));
        // Both totals carry the currency the caller passes, not the store's own.
        return (Money.FromScaledUnits(totals.Item1, currency), Money.FromScaledUnits(totals.Item2, currency));
    });

    /// <inheritdoc />
    public IReadOnlyList<CashMovement> Matching(CashMovementFilter filter) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM cash_movement WHERE {Where} ORDER BY occurred_at_utc DESC, uid DESC LIMIT ?7;"),
        statement =>
        {
            // ?1 to ?6 are the filter and ?7 is the limit, where zero or less means unlimited; the
            // list comes newest first.
            Bind(statement, filter);
            sqlite3_bind_int64(statement, 7, filter.Limit > 0 ? filter.Limit : long.MaxValue);
        },
        ReadRow));

    /// <inheritdoc />
    public int CountMatching(CashMovementFilter filter) => writer.Read(connection => CatalogRead.Count(connection,
        FormattableString.Invariant($"SELECT count(*) FROM cash_movement WHERE {Where};"),
        statement => Bind(statement, filter)));

    /// <summary>
    /// Each condition drops out when its parameter is bound NULL, so an empty filter matches every
    /// row. The time range includes FromUtc and excludes ToUtcExclusive. Matching and CountMatching
    /// both use it, so the two differ only by the limit.
    /// </summary>
    private const string Where = """
        (?1 IS NULL OR session_uid = ?1) AND (?2 IS NULL OR register_uid = ?2) AND (?3 IS NULL OR user_uid = ?3)
        AND (?4 IS NULL OR direction = ?4) AND (?5 IS NULL OR occurred_at_utc >= ?5) AND (?6 IS NULL OR occurred_at_utc < ?6)
        """;

    /// <summary>
    /// Binds ?1 to ?6 for Where; an absent filter value is bound as NULL, which switches its
    /// condition off.
    /// </summary>
    private static void Bind(sqlite3_stmt statement, CashMovementFilter filter)
    {
        CatalogRead.BindNullableUid(statement, 1, filter.SessionUid);
        CatalogRead.BindNullableUid(statement, 2, filter.RegisterUid);
        CatalogRead.BindNullableUid(statement, 3, filter.UserUid);
        if (filter.Direction is { } direction) sqlite3_bind_int(statement, 4, (int)direction);
        else sqlite3_bind_null(statement, 4);
        SecurityRowStamp.BindNullableInstant(statement, 5, filter.FromUtc);
        SecurityRowStamp.BindNullableInstant(statement, 6, filter.ToUtcExclusive);
    }

    /// <summary>
    /// Seventeen parameters: eleven movement values, then from ?12 the stamp's device ordinal and
    /// the five time columns.
    /// </summary>
    private void Insert(DatastoreConnection connection, CashMovement movement, DocumentTimestamps timestamps) =>
        SecurityRowStamp.Execute(connection, """
            INSERT INTO cash_movement (uid, branch_uid, register_uid, session_uid, direction, amount_e4, reason, note, user_uid,
              approver_uid, reverses_uid, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, movement.Uid);
                SecurityRowStamp.BindUid(statement, 2, movement.BranchUid);
                SecurityRowStamp.BindUid(statement, 3, movement.RegisterUid);
                SecurityRowStamp.BindUid(statement, 4, movement.SessionUid);
                sqlite3_bind_int(statement, 5, (int)movement.Direction);
                sqlite3_bind_int64(statement, 6, movement.Amount.ScaledUnits);
                sqlite3_bind_text(statement, 7, movement.Reason ?? string.Empty);
                sqlite3_bind_text(statement, 8, movement.Note ?? string.Empty);
                SecurityRowStamp.BindUid(statement, 9, movement.UserUid);
                SecurityRowStamp.BindUid(statement, 10, movement.ApproverUid);
                CatalogRead.BindNullableUid(statement, 11, movement.ReversesUid);
                // The movement's own instant is the occurred time; the stamp supplies the rest.
                stamp.BindDeviceAndTime(statement, 12, timestamps with { OccurredAtUtc = movement.OccurredAtUtc });
            });

    /// <summary>
    /// Maps a row in Columns order. A missing branch, register, session, user or approver uid reads
    /// as Guid.Empty, while reverses_uid stays null. A NULL reason or note reads as empty, and
    /// occurred_at_utc is converted from its stored microseconds.
    /// </summary>
    private CashMovement ReadRow(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
        CatalogRead.NullableUid(statement, 2) ?? Guid.Empty,
        CatalogRead.NullableUid(statement, 3) ?? Guid.Empty,
        (CashDirection)sqlite3_column_int(statement, 4),
        Money.FromScaledUnits(sqlite3_column_int64(statement, 5), currency),
        sqlite3_column_type(statement, 6) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 6).utf8_to_string(),
        sqlite3_column_type(statement, 7) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 7).utf8_to_string(),
        CatalogRead.NullableUid(statement, 8) ?? Guid.Empty,
        CatalogRead.NullableUid(statement, 9) ?? Guid.Empty,
        CatalogRead.NullableUid(statement, 10),
        SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 11)));
}
