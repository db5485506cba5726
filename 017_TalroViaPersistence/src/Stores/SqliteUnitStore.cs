/*
 * Stores units of measure in the unit table: lookups by code, listing, counting the products that
 * use a unit, insert and update. Add and Update share Bind for parameters 1 to 11 and then bind
 * six stamp columns from 12, with timestamps taken before submitting. ReadRow reverses Bind and
 * fills in defaults for an empty base code and for a missing or too-small factor.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>The units of measure in <c>unit</c>, each named by its code; an archived unit is kept.</summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteUnitStore : IUnitStore
{
    /// <summary>
    /// Column order fixes the indexes ReadRow reads and the parameter numbers Bind uses. Any change
    /// must update both together.
    /// </summary>
    private const string Columns =
        "uid, code, name, name_urdu, abbreviation, decimal_places, is_weight, base_code, factor_to_base, class, is_archived";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteUnitStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public UnitDefinition? Find(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Matches the code exactly as bound. A missing unit yields the nullable result of
        // CatalogRead.One.
        return writer.Read(connection => CatalogRead.One(connection,
            FormattableString.Invariant($"SELECT {Columns} FROM unit WHERE code = ?1;"),
            statement => sqlite3_bind_text(statement, 1, code), ReadRow));
    }

    /// <inheritdoc />
    public IReadOnlyList<UnitDefinition> List() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM unit ORDER BY is_archived, name COLLATE NOCASE, code;"), null, ReadRow));

    /// <inheritdoc />
    public int CountProductsUsing(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        // Counts product rows whose unit_code equals the code. The count covers archived units
        // too.
        return writer.Read(connection => CatalogRead.Count(connection,
            "SELECT count(*) FROM product WHERE unit_code = ?1;",
            statement => sqlite3_bind_text(statement, 1, code)));
    }

    /// <inheritdoc />
    public void Add(UnitDefinition unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // A plain INSERT with no conflict clause, so a row with an existing uid, or one
            // breaking another constraint, fails rather than overwriting. Parameters 1 to 11 are
            // the unit's values and 12 to 17 the stamp.
            SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                INSERT INTO unit ({Columns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17);
                """), statement =>
            {
                Bind(statement, unit);
                stamp.BindDeviceAndTime(statement, 12, timestamps);
            });
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">No unit has the uid.</exception>
    public void Update(UnitDefinition unit)
    {
        ArgumentNullException.ThrowIfNull(unit);
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // The uid is bound at ?1 by Bind and used only in WHERE. Every other column, including
            // code, is replaced by the new values.
            SecurityRowStamp.Execute(connection, """
                UPDATE unit SET code = ?2, name = ?3, name_urdu = ?4, abbreviation = ?5, decimal_places = ?6, is_weight = ?7,
                  base_code = ?8, factor_to_base = ?9, class = ?10, is_archived = ?11,
                  device_ordinal = ?12, occurred_at_utc = ?13, sys_clock_utc = ?14, boot_session_id = ?15, mono_ticks = ?16,
                  time_confidence = ?17
                WHERE uid = ?1;
                """, statement =>
            {
                Bind(statement, unit);
                stamp.BindDeviceAndTime(statement, 12, timestamps);
            });
            // sqlite3_changes reports rows changed by the last statement on this connection. Zero
            // means no row had this uid.
            if (sqlite3_changes(connection.Handle) == 0)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"No unit {unit.Uid} to update."));
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    private static void Bind(sqlite3_stmt statement, UnitDefinition unit)
    {
        SecurityRowStamp.BindUid(statement, 1, unit.Uid);
        // Code is bound without an empty-string fallback, unlike the other text fields.
        sqlite3_bind_text(statement, 2, unit.Code);
        sqlite3_bind_text(statement, 3, unit.Name ?? string.Empty);
        sqlite3_bind_text(statement, 4, unit.NameUrdu ?? string.Empty);
        sqlite3_bind_text(statement, 5, unit.Abbreviation ?? string.Empty);
        sqlite3_bind_int(statement, 6, unit.DecimalPlaces);
        sqlite3_bind_int(statement, 7, unit.IsWeight ? 1 : 0);
        // A unit with no base is stored as an empty string. ReadRow turns that back into the
        // unit's own code.
        sqlite3_bind_text(statement, 8, unit.BaseCode ?? string.Empty);
        sqlite3_bind_int64(statement, 9, unit.FactorToBase);
        sqlite3_bind_int(statement, 10, (int)unit.Class);
        sqlite3_bind_int(statement, 11, unit.IsArchived ? 1 : 0);
    }

    private static UnitDefinition ReadRow(sqlite3_stmt statement)
    {
        string Text(int index) => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
        var code = Text(1);
        // Read before the constructor so an empty value can be swapped for the unit's code. For
        // example, "kg" saved with no base reads back with base "kg".
        var baseCode = Text(7);
        return new UnitDefinition(
            Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            code,
            Text(2),
            Text(3),
            Text(4),
            sqlite3_column_int(statement, 5),
            sqlite3_column_int(statement, 6) != 0,
            // A unit with no base named is its own base.
            baseCode.Length == 0 ? code : baseCode,
            sqlite3_column_type(statement, 8) == SQLITE_NULL ? 1 : Math.Max(1, sqlite3_column_int64(statement, 8)),
            (UnitClass)sqlite3_column_int(statement, 9),
            sqlite3_column_int(statement, 10) != 0);
    }
}
