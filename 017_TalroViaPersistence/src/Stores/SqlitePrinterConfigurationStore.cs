/*
 * Keeps each device's printer settings in the printer_configuration table through a
 * DatastoreWriter. ForDevice reads on the writer's read path, and ReadRow maps each row back into
 * a PrinterConfiguration. Save goes through the writer's submitted work. Inside one transaction it
 * first clears the default flag on the device's other rows when the saved row is a default, then
 * inserts or updates the row by uid. The Columns string fixes one column order that the select,
 * the insert and ReadRow's indexes all rely on.
 */
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The printers each computer prints to, in <c>printer_configuration</c>: where a printer is
/// reached and the paper profile it prints on. A computer has at most one default printer: saving
/// a default takes the mark from the computer's others in the same write.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed class SqlitePrinterConfigurationStore : IPrinterConfigurationStore
{
    /// <summary>
    /// Column n in this list (counting from 0) is parameter ?n+1 in Save's insert and index n in
    /// ReadRow. A new column must go into all three at the same position.
    /// </summary>
    private const string Columns =
        "uid, device_ordinal, name, target, endpoint, paper_width, characters_per_line, cut, feed_lines_before_cut, " +
        "drawer_kick_pulse_ms, drawer_attached, language, dots_per_inch, is_default, is_active";

    private readonly DatastoreWriter writer;

    public SqlitePrinterConfigurationStore(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public IReadOnlyList<PrinterConfiguration> ForDevice(int deviceOrdinal) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM printer_configuration WHERE device_ordinal = ?1 ORDER BY is_default DESC, name COLLATE NOCASE, uid;"),
        statement => sqlite3_bind_int(statement, 1, deviceOrdinal), ReadRow));

    /// <inheritdoc />
    public void Save(PrinterConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // Save blocks on the submitted work with GetAwaiter().GetResult(). It returns only after
        // the transaction has committed or rolled back, and a failure reaches the caller as the
        // original exception.
        writer.Submit(connection =>
        {
            // Taking the write lock at BEGIN keeps the default clear and the upsert in one
            // transaction. If either statement fails, the catch rolls both back.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Only a default save clears the others. Saving the current default with IsDefault
                // false sets its own flag to 0, which leaves the device with no default.
                if (configuration.IsDefault)
                {
                    // The uid <> ?2 test keeps the saved row out of the clear; the upsert below
                    // sets that row's flag itself.
                    SecurityRowStamp.Execute(connection, "UPDATE printer_configuration SET is_default = 0 WHERE device_ordinal = ?1 AND uid <> ?2;",
                        statement =>
                        {
                            sqlite3_bind_int(statement, 1, configuration.DeviceOrdinal);
                            SecurityRowStamp.BindUid(statement, 2, configuration.Uid);
                        });
                }

                var profile = configuration.Profile;
                // ON CONFLICT(uid) turns a save of a known uid into an update of every other
                // column, so Save serves both add and edit. SQLite needs a unique index or primary
                // key on uid for this conflict target.
                SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                    INSERT INTO printer_configuration ({Columns}) VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12, ?13, ?14, ?15)
                    ON CONFLICT(uid) DO UPDATE SET device_ordinal = excluded.device_ordinal, name = excluded.name, target = excluded.target,
                      endpoint = excluded.endpoint, paper_width = excluded.paper_width, characters_per_line = excluded.characters_per_line,
                      cut = excluded.cut, feed_lines_before_cut = excluded.feed_lines_before_cut, drawer_kick_pulse_ms = excluded.drawer_kick_pulse_ms,
                      drawer_attached = excluded.drawer_attached, language = excluded.language, dots_per_inch = excluded.dots_per_inch,
                      is_default = excluded.is_default, is_active = excluded.is_active;
                    """),
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, configuration.Uid);
                        sqlite3_bind_int(statement, 2, configuration.DeviceOrdinal);
                        // Null name and endpoint are stored as empty text, and ReadRow reads NULL
                        // back as empty, so null and empty are the same after a round trip.
                        sqlite3_bind_text(statement, 3, configuration.Name ?? string.Empty);
                        // Enums are stored as their int values, so renumbering PrintTargetKind,
                        // PaperWidth, CutBehaviour or PrinterLanguage changes what saved rows
                        // mean.
                        sqlite3_bind_int(statement, 4, (int)configuration.Target);
                        sqlite3_bind_text(statement, 5, configuration.Endpoint ?? string.Empty);
                        sqlite3_bind_int(statement, 6, (int)profile.Width);
                        sqlite3_bind_int(statement, 7, profile.CharactersPerLine);
                        sqlite3_bind_int(statement, 8, (int)profile.Cut);
                        sqlite3_bind_int(statement, 9, profile.FeedLinesBeforeCut);
                        sqlite3_bind_int(statement, 10, profile.DrawerKickPulseMilliseconds);
                        sqlite3_bind_int(statement, 11, profile.DrawerAttached ? 1 : 0);
                        sqlite3_bind_int(statement, 12, (int)profile.Language);
                        sqlite3_bind_int(statement, 13, profile.DotsPerInch);
                        sqlite3_bind_int(statement, 14, configuration.IsDefault ? 1 : 0);
                        sqlite3_bind_int(statement, 15, configuration.IsActive ? 1 : 0);
                    });
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Indexes 5 to 12 rebuild the paper profile through PrinterProfile.Create, and 13 and 14 are
    /// the default and active flags. Any nonzero int reads as true.
    /// </summary>
    private static PrinterConfiguration ReadRow(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        sqlite3_column_int(statement, 1),
        sqlite3_column_type(statement, 2) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 2).utf8_to_string(),
        (PrintTargetKind)sqlite3_column_int(statement, 3),
        sqlite3_column_type(statement, 4) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, 4).utf8_to_string(),
        PrinterProfile.Create(
            (PaperWidth)sqlite3_column_int(statement, 5),
            sqlite3_column_int(statement, 6),
            (CutBehaviour)sqlite3_column_int(statement, 7),
            sqlite3_column_int(statement, 8),
            sqlite3_column_int(statement, 9),
            sqlite3_column_int(statement, 10) != 0,
            (PrinterLanguage)sqlite3_column_int(statement, 11),
            sqlite3_column_int(statement, 12)),
        sqlite3_column_int(statement, 13) != 0,
        sqlite3_column_int(statement, 14) != 0);
}
