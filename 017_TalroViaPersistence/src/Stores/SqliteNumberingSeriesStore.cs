/*
 * Reads and writes numbering series rows through one DatastoreWriter. Reads run through
 * writer.Read and map each row with ReadRow. Add and Update both go through Write, which stamps
 * the row with device and time values, submits the statement and blocks until the writer has run
 * it. Find looks up a series by uid, and FindByBinding picks one active series for a document type
 * at a branch and register. FindByKey scans the whole List in memory and compares the key each
 * series builds. The column order in Columns is shared by every SELECT, by ReadRow's column
 * indexes and by the first fifteen parameters Write binds, so all three must change together.
 */
using TalroVia.Application.Numbering;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The document numbering series in <c>numbering_series</c>: which document type a series numbers,
/// for which branch (and, register-scoped, which register), and its template. A series is never
/// deleted; a superseded one is kept inactive, because documents it numbered still name it.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteNumberingSeriesStore : INumberingSeriesStore
{
    /// <summary>
    /// ReadRow reads these by position, 0 to 14, and Write binds them as parameters 1 to 15 in the
    /// same order. In the insert, the six stamp columns follow as parameters 16 to 21.
    /// </summary>
    private const string Columns =
        "uid, document_type, branch_uid, register_uid, branch_code, register_code, prefix, suffix, padded_width, " +
        "starting_number, increment, reset_period, fy_start_month, fy_start_day, is_active";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Built once per store. Each write takes a fresh set of timestamps from it before its
    /// statement is submitted.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteNumberingSeriesStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        // Only the writer is null-checked here; the clock, confidence and device ordinal go
        // straight into the SecurityRowStamp.
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The series, or null when none has the uid.</summary>
    public NumberingSeriesDefinition Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM numbering_series WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow))!;

    /// <summary>
    /// The active series bound to the document type at the register (or, with no register, the
    /// branch-wide one); null when none is.
    /// </summary>
    public NumberingSeriesDefinition FindByBinding(NumberedDocumentType documentType, Guid branchUid, Guid? registerUid)
    {
        // A register uid equal to BranchScopedRegister is treated like no register, so both forms
        // ask for the branch-wide series. For example, passing BranchScopedRegister gives register
        // null, and the query then accepts a row whose register_uid is null or equals the marker
        // bound to ?4.
        var register = registerUid is { } given && given != NumberingSeriesDefinition.BranchScopedRegister ? given : (Guid?)null;
        // When ?3 is null, the row must be branch-wide (register_uid null or the branch-scoped
        // marker); otherwise the row must name exactly that register. ORDER BY uid LIMIT 1 picks
        // the lowest uid when several active rows match.
        return writer.Read(connection => CatalogRead.One(connection, FormattableString.Invariant($"""
            SELECT {Columns} FROM numbering_series
            WHERE is_active = 1 AND document_type = ?1 AND branch_uid = ?2
              AND (CASE WHEN ?3 IS NULL THEN (register_uid IS NULL OR register_uid = ?4) ELSE register_uid = ?3 END)
            ORDER BY uid LIMIT 1;
            """),
            statement =>
            {
                // The document type is stored as its integer enum value, and ReadRow casts it
                // back.
                sqlite3_bind_int(statement, 1, (int)documentType);
                SecurityRowStamp.BindUid(statement, 2, branchUid);
                CatalogRead.BindNullableUid(statement, 3, register);
                SecurityRowStamp.BindUid(statement, 4, NumberingSeriesDefinition.BranchScopedRegister);
            },
            ReadRow))!;
    }

    /// <summary>The series, active or not, whose parts build this key; null when none does.</summary>
    public NumberingSeriesDefinition FindByKey(NumberingSeriesKey key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Every series is loaded and each key is built in memory, so the cost grows with the
        // table. A series whose key cannot be built is skipped, and the first match in List's
        // order wins, whether active or not.
        return List().FirstOrDefault(series => series.TryBuildKey(out var built, out _) && built == key)!;
    }

    /// <inheritdoc />
    public IReadOnlyList<NumberingSeriesDefinition> List() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM numbering_series ORDER BY document_type, branch_code, register_code, uid;"), null, ReadRow));

    /// <inheritdoc />
    public void Add(NumberingSeriesDefinition series) => Write(series, FormattableString.Invariant($"""
        INSERT INTO numbering_series ({Columns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES ({string.Join(", ", Enumerable.Range(1, 21).Select(index => FormattableString.Invariant($"?{index}")))});
        """), mustExist: false);

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No series has the uid.</exception>
    public void Update(NumberingSeriesDefinition series) => Write(series, """
        UPDATE numbering_series SET document_type = ?2, branch_uid = ?3, register_uid = ?4, branch_code = ?5, register_code = ?6,
          prefix = ?7, suffix = ?8, padded_width = ?9, starting_number = ?10, increment = ?11, reset_period = ?12,
          fy_start_month = ?13, fy_start_day = ?14, is_active = ?15, device_ordinal = ?16, occurred_at_utc = ?17,
          sys_clock_utc = ?18, boot_session_id = ?19, mono_ticks = ?20, time_confidence = ?21
        WHERE uid = ?1;
        """, mustExist: true);

    /// <summary>
    /// Add and Update share this binder because both statements use the same 21 parameter
    /// positions. It blocks on the submitted task, so a failure on the connection reaches the
    /// caller.
    /// </summary>
    private void Write(NumberingSeriesDefinition series, string sql, bool mustExist)
    {
        ArgumentNullException.ThrowIfNull(series);
        // Taken before the delegate is handed to the writer, so every column of this row carries
        // the same timestamps.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, sql, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, series.Uid);
                sqlite3_bind_int(statement, 2, (int)series.DocumentType);
                SecurityRowStamp.BindUid(statement, 3, series.BranchUid);
                CatalogRead.BindNullableUid(statement, 4, series.RegisterUid);
                // Null text is stored as an empty string. ReadRow's Text also maps NULL to empty,
                // so a null code reads back as empty, not null.
                sqlite3_bind_text(statement, 5, series.BranchCode ?? string.Empty);
                sqlite3_bind_text(statement, 6, series.RegisterCode ?? string.Empty);
                sqlite3_bind_text(statement, 7, series.Prefix ?? string.Empty);
                sqlite3_bind_text(statement, 8, series.Suffix ?? string.Empty);
                sqlite3_bind_int(statement, 9, series.PaddedWidth);
                sqlite3_bind_int64(statement, 10, series.StartingNumber);
                sqlite3_bind_int64(statement, 11, series.Increment);
                sqlite3_bind_int(statement, 12, (int)series.ResetPeriod);
                // A missing financial-year month or day is bound as NULL and read back as null by
                // ReadNullableInt.
                BindNumber(statement, 13, series.FinancialYearStartMonth);
                BindNumber(statement, 14, series.FinancialYearStartDay);
                sqlite3_bind_int(statement, 15, series.IsActive ? 1 : 0);
                // Fills parameters 16 to 21, which match the stamp columns of the insert and the
                // SET list of the update.
                stamp.BindDeviceAndTime(statement, 16, timestamps);
            });
            // sqlite3_changes counts the rows the last statement changed. For Update, zero means
            // no row has the uid, so the method throws instead of silently doing nothing.
            if (mustExist && sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No numbering series {series.Uid} to update."));
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    private static void BindNumber(sqlite3_stmt statement, int index, int? value)
    {
        if (value is { } number) sqlite3_bind_int(statement, index, number);
        else sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// Indexes follow Columns. Text columns go through Text, so NULL becomes an empty string.
    /// </summary>
    private static NumberingSeriesDefinition ReadRow(sqlite3_stmt statement) => new()
    {
        Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        DocumentType = (NumberedDocumentType)sqlite3_column_int(statement, 1),
        BranchUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 2)),
        RegisterUid = CatalogRead.NullableUid(statement, 3),
        BranchCode = Text(statement, 4),
        RegisterCode = Text(statement, 5),
        Prefix = Text(statement, 6),
        Suffix = Text(statement, 7),
        PaddedWidth = sqlite3_column_int(statement, 8),
        StartingNumber = sqlite3_column_int64(statement, 9),
        Increment = sqlite3_column_int64(statement, 10),
        ResetPeriod = (NumberingResetPeriod)sqlite3_column_int(statement, 11),
        FinancialYearStartMonth = SecurityRowStamp.ReadNullableInt(statement, 12),
        FinancialYearStartDay = SecurityRowStamp.ReadNullableInt(statement, 13),
        IsActive = sqlite3_column_int(statement, 14) != 0,
    };

    /// <summary>
    /// The column type is checked first, so a NULL column gives an empty string instead of being
    /// read as text.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
}
