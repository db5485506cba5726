/*
 * Stores barcode templates that say where an item code and an embedded value sit inside a scanned
 * code, and lists the active ones. Add takes a device-and-time stamp from SecurityRowStamp, then
 * submits the insert to the DatastoreWriter and waits for it. Active reads through the writer and
 * rebuilds each template with ReadRow, following the same Columns order.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The embedded-data barcode templates (a scale's weight and price labels), in
/// <c>barcode_template</c>, each row stamped with the device and time it was added.
/// </summary>
public sealed class SqliteBarcodeTemplateStore : IBarcodeTemplateStore
{
    /// <summary>
    /// Thirteen columns in the order that both the insert's ?1 to ?13 and ReadRow's indices 0 to 12
    /// follow; the insert appends the six stamp columns after them.
    /// </summary>
    private const string Columns =
        "uid, name, prefix, total_length, item_code_offset, item_code_length, value_offset, value_length, value_decimals, "
        + "embedded_kind, has_check_digit, require_valid_check_digit, is_active";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqliteBarcodeTemplateStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        // One stamp object per store, built from the clock, time confidence and device ordinal,
        // supplies the device and time columns of each insert.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The active templates, longest prefix first so the most specific one is tried first.</summary>
    public IReadOnlyList<BarcodeTemplate> Active() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM barcode_template WHERE is_active = 1 ORDER BY length(prefix) DESC, name, uid;"),
        ReadRow));

    /// <inheritdoc />
    public void Add(BarcodeTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Taken before queuing, so the stamp describes the moment Add was called rather than when
        // the writer ran.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                INSERT INTO barcode_template ({Columns},
                  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18, ?19);
                """),
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, template.Uid);
                    sqlite3_bind_text(statement, 2, template.Name);
                    sqlite3_bind_text(statement, 3, template.Prefix);
                    sqlite3_bind_int(statement, 4, template.TotalLength);
                    sqlite3_bind_int(statement, 5, template.ItemCodeOffset);
                    sqlite3_bind_int(statement, 6, template.ItemCodeLength);
                    sqlite3_bind_int(statement, 7, template.ValueOffset);
                    sqlite3_bind_int(statement, 8, template.ValueLength);
                    sqlite3_bind_int(statement, 9, template.ValueDecimals);
                    // The embedded kind is stored as its integer value and cast back in ReadRow,
                    // so the enum's numbering decides what stored rows mean.
                    sqlite3_bind_int(statement, 10, (int)template.EmbeddedKind);
                    sqlite3_bind_int(statement, 11, template.HasCheckDigit ? 1 : 0);
                    sqlite3_bind_int(statement, 12, template.RequireValidCheckDigit ? 1 : 0);
                    sqlite3_bind_int(statement, 13, template.IsActive ? 1 : 0);
                    // Fills the placeholders from ?14 on, matching the six stamp columns listed
                    // after Columns: device ordinal, occurred time, system clock, boot session,
                    // monotonic ticks and time confidence.
                    stamp.BindDeviceAndTime(statement, 14, timestamps);
                });
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A NULL uid reads as Guid.Empty and NULL text reads as empty; the integer and flag columns
    /// are read positionally in Columns order, with flags true for any non-zero value.
    /// </summary>
    private static BarcodeTemplate ReadRow(sqlite3_stmt statement) => new(
        CatalogRead.NullableUid(statement, 0) ?? Guid.Empty,
        sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
        sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty,
        sqlite3_column_int(statement, 3),
        sqlite3_column_int(statement, 4),
        sqlite3_column_int(statement, 5),
        sqlite3_column_int(statement, 6),
        sqlite3_column_int(statement, 7),
        sqlite3_column_int(statement, 8),
        (EmbeddedDataKind)sqlite3_column_int(statement, 9),
        sqlite3_column_int(statement, 10) != 0,
        sqlite3_column_int(statement, 11) != 0,
        sqlite3_column_int(statement, 12) != 0);
}
