/*
 * Stores and reads the cash sessions of registers in register_session. Every read selects the same
 * fixed column list and maps it through ReadRow, reading money in the store's currency. Single-row
 * lookups pick the newest session by opened time, then by uid. Open inserts and Close updates
 * through one Write. Write binds all nineteen session columns plus six device-and-time columns,
 * and it throws when an update matches no row.
 */
using TalroVia.Application.Payments;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The cash sessions of each register in <c>register_session</c>: opened with a float, closed with
/// the count, what was expected (snapshotted at close, never recomputed) and the variance. A
/// register holds at most one open session.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed class SqliteRegisterSessionStore : IRegisterSessionStore
{
    /// <summary>
    /// This order fixes both the read ordinals in ReadRow (uid is 0) and the bind positions in
    /// Write (uid is ?1). A column that is moved or added must be changed here, in ReadRow and in
    /// the Write binder together.
    /// </summary>
    private const string Columns =
        "uid, branch_uid, register_uid, opened_by_uid, opened_at_utc, opening_float_e4, previous_close_e4, opening_reason, " +
        "opening_note, closed_by_uid, closed_at_utc, counted_e4, expected_e4, variance_e4, closing_reason, closing_note, " +
        "reopen_count, close_approved_by_uid, close_approved_at_utc";

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    private readonly SecurityRowStamp stamp;

    public SqliteRegisterSessionStore(DatastoreWriter writer, Currency currency, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The register's open session, or null when it has none.</summary>
    public RegisterSession OpenFor(Guid registerUid) => One("register_uid = ?1 AND closed_at_utc IS NULL", registerUid);

    /// <summary>The register's newest session, open or closed; null when it never had one.</summary>
    public RegisterSession LatestFor(Guid registerUid) => One("register_uid = ?1", registerUid);

    /// <summary>The session, or null when none has the uid.</summary>
    public RegisterSession Find(Guid uid) => One("uid = ?1", uid);

    /// <inheritdoc />
    public IReadOnlyList<RegisterSession> RecentFor(Guid registerUid, int limit) =>
        Matching(RegisterSessionFilter.ForOneRegister(registerUid, limit));

    /// <summary>The register's sessions inside the filter, newest first, up to its limit.</summary>
    public IReadOnlyList<RegisterSession> Matching(RegisterSessionFilter filter) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"""
            SELECT {Columns} FROM register_session
            WHERE register_uid = ?1
              AND (?2 IS NULL OR closed_by_uid = ?2)
              AND (?3 IS NULL OR opened_at_utc >= ?3)
              AND (?4 IS NULL OR opened_at_utc < ?4)
            ORDER BY opened_at_utc DESC, uid DESC
            LIMIT ?5;
            """),
        statement =>
        {
            // Each optional filter binds NULL when unset. That makes its "?n IS NULL OR ..." test
            // true, which drops that condition from the query.
            SecurityRowStamp.BindUid(statement, 1, filter.RegisterUid);
            CatalogRead.BindNullableUid(statement, 2, filter.ClosedByUid);
            SecurityRowStamp.BindNullableInstant(statement, 3, filter.FromUtc);
            SecurityRowStamp.BindNullableInstant(statement, 4, filter.ToUtcExclusive);
            // A limit of zero or less means no limit: long.MaxValue is bound, so LIMIT never
            // shortens the list.
            sqlite3_bind_int64(statement, 5, filter.Limit > 0 ? filter.Limit : long.MaxValue);
        },
        ReadRow));

    /// <summary>Records a newly opened session.</summary>
    public void Open(RegisterSession session) => Write(session, insert: true);

    /// <summary>Records the session's close (or any later change to it, such as a reopen or an approval).</summary>
    /// <exception cref="InvalidOperationException">No session has the uid.</exception>
    public void Close(RegisterSession session) => Write(session, insert: false);

    /// <summary>
    /// Serves the three single lookups. The caller's WHERE text is spliced in with its key always
    /// at ?1, and ORDER BY opened_at_utc DESC, uid DESC with LIMIT 1 returns the newest match. When
    /// nothing matches, the result is null.
    /// </summary>
    private RegisterSession One(string where, Guid key) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM register_session WHERE {where} ORDER BY opened_at_utc DESC, uid DESC LIMIT 1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, key), ReadRow))!;

    private void Write(RegisterSession session, bool insert)
    {
        ArgumentNullException.ThrowIfNull(session);
        var timestamps = stamp.Take();
        // Splitting the list yields the 19 column names that the UPDATE assigns one by one.
        var columns = Columns.Split(", ");
        // The insert binds ?1 to ?25: the 19 session columns, then six stamp columns. The update
        // keeps uid as ?1 for the WHERE and gives the other 18 columns ?2 to ?19 through index +
        // 2. The stamp columns therefore land on ?20 to ?25 in both forms, so one binder serves
        // both.
        var sql = insert
            ? FormattableString.Invariant($"""
                INSERT INTO register_session ({Columns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES ({string.Join(", ", Enumerable.Range(1, columns.Length + 6).Select(index => FormattableString.Invariant($"?{index}")))});
                """)
            : FormattableString.Invariant($"""
                UPDATE register_session SET {string.Join(", ", columns.Skip(1).Select((column, index) => FormattableString.Invariant($"{column} = ?{index + 2}")))},
                  device_ordinal = ?{columns.Length + 1}, occurred_at_utc = ?{columns.Length + 2}, sys_clock_utc = ?{columns.Length + 3},
                  boot_session_id = ?{columns.Length + 4}, mono_ticks = ?{columns.Length + 5}, time_confidence = ?{columns.Length + 6}
                WHERE uid = ?1;
                """);
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, session.Uid);
                SecurityRowStamp.BindUid(statement, 2, session.BranchUid);
                SecurityRowStamp.BindUid(statement, 3, session.RegisterUid);
                SecurityRowStamp.BindUid(statement, 4, session.OpenedByUid);
                sqlite3_bind_int64(statement, 5, SecurityRowStamp.ToMicroseconds(session.OpenedAtUtc));
                sqlite3_bind_int64(statement, 6, session.OpeningFloat.ScaledUnits);
                sqlite3_bind_int64(statement, 7, session.PreviousClose.ScaledUnits);
                // Missing reasons and notes are stored as empty text, and Text reads NULL back as
                // empty too. A read therefore never yields null for these four fields.
                sqlite3_bind_text(statement, 8, session.OpeningReason ?? string.Empty);
                sqlite3_bind_text(statement, 9, session.OpeningNote ?? string.Empty);
                CatalogRead.BindNullableUid(statement, 10, session.ClosedByUid);
                SecurityRowStamp.BindNullableInstant(statement, 11, session.ClosedAtUtc);
                // Unset money is bound as NULL rather than zero, so a missing count stays distinct
                // from a count of 0.
                BindMoney(statement, 12, session.Counted);
                BindMoney(statement, 13, session.Expected);
                BindMoney(statement, 14, session.Variance);
                sqlite3_bind_text(statement, 15, session.ClosingReason ?? string.Empty);
                sqlite3_bind_text(statement, 16, session.ClosingNote ?? string.Empty);
                sqlite3_bind_int(statement, 17, session.ReopenCount);
                CatalogRead.BindNullableUid(statement, 18, session.CloseApprovedByUid);
                SecurityRowStamp.BindNullableInstant(statement, 19, session.CloseApprovedAtUtc);
                // Fills the placeholders from ?20 onward, which both SQL forms assign to
                // device_ordinal through time_confidence.
                stamp.BindDeviceAndTime(statement, 20, timestamps);
            });
            // sqlite3_changes counts the rows the UPDATE touched, and zero means no session had
            // the uid. Close throws in that case instead of doing nothing.
            if (!insert && sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No register session {session.Uid} to close."));
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    private static void BindMoney(sqlite3_stmt statement, int index, Money? value)
    {
        // Binds the scaled integer units of the amount, the same form ReadRow turns back into
        // Money.
        if (value is { } money) sqlite3_bind_int64(statement, index, money.ScaledUnits);
        else sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// This is an instance method because money columns are read in the store's currency. The
    /// ordinals follow Columns.
    /// </summary>
    private RegisterSession ReadRow(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        BranchUid = CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
        RegisterUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 2)),
        OpenedByUid = CatalogRead.NullableUid(statement, 3) ?? Guid.Empty,
        OpenedAtUtc = SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 4)),
        OpeningFloat = Money.FromScaledUnits(sqlite3_column_int64(statement, 5), currency),
        PreviousClose = Money.FromScaledUnits(sqlite3_column_int64(statement, 6), currency),
        OpeningReason = Text(statement, 7),
        OpeningNote = Text(statement, 8),
        ClosedByUid = CatalogRead.NullableUid(statement, 9),
        ClosedAtUtc = SecurityRowStamp.ReadNullableInstant(statement, 10),
        Counted = CatalogRead.NullableMoney(statement, 11, currency),
        Expected = CatalogRead.NullableMoney(statement, 12, currency),
        Variance = CatalogRead.NullableMoney(statement, 13, currency),
        ClosingReason = Text(statement, 14),
        ClosingNote = Text(statement, 15),
        ReopenCount = sqlite3_column_int(statement, 16),
        CloseApprovedByUid = CatalogRead.NullableUid(statement, 17),
        CloseApprovedAtUtc = SecurityRowStamp.ReadNullableInstant(statement, 18),
    };

    /// <summary>
    /// Turns SQL NULL into an empty string, matching how Write stores missing text.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
}
