/*
 * Reads and writes the rows of serialised units (`serial`) and their extra codes (`serial_code`).
 * Public lookups and Add and Update go through the shared DatastoreWriter: reads through Read,
 * writes through Run, which applies a list of FinalisationRow statements in one immediate
 * transaction. The internal static members take a DatastoreConnection or return FinalisationRow
 * values, so other stock writers can read a unit and stage its changes inside their own
 * transaction. The IUnitRows members forward to those statics. A unit's codes are stored one per
 * row with a position, and every read returns them in position order.
 */
using TalroVia.Application.Inventory;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The serialised-unit rows (<c>serial</c>, <c>serial_code</c>) as the stock writers read
/// them inside their own transaction: where a unit stands, which product it is, whether a
/// sale took it, and its codes as the listing query joins them.
/// </summary>
public sealed class SqliteSerialStore : ISerialStore, ISerialSaleLookup, IUnitRows
{
    /// <summary>The separator the listing query joins a unit's codes with (U+001F).</summary>
    private const char UnitSeparator = '\u001f';

    /// <summary>
    /// FindWithin reads these columns by index, so their order is part of the contract. Column 9
    /// (created_at_utc) becomes the Serial's last constructor argument, while column 10 is the
    /// selling price. Callers append their own WHERE clause.
    /// </summary>
    private const string SerialColumns = """
        SELECT uid, product_uid, serial_no, state, location_uid, sold_sale_line_uid, received_cost_e4, supplier_uid,
               receipt_uid, created_at_utc, selling_price_e4, battery_health_percent, battery_cycle_count,
               condition_note, condition, min_price_e4, facts_json, cost_e4, cost_carried_over
        FROM serial
        """;

    /// <summary>
    /// Every read and write goes through this writer; Run blocks until the submitted transaction
    /// has finished.
    /// </summary>
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    /// <summary>
    /// Applied to every stored e4 amount read back, so all money from this store carries this one
    /// currency.
    /// </summary>
    private readonly Currency currency;

    public SqliteSerialStore(DatastoreWriter writer, IClock clock, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
        this.currency = currency;
    }

    /// <inheritdoc />
    public Serial? Find(Guid uid) => writer.Read(connection => FindWithin(connection, uid, currency));

    /// <summary>
    /// The sale <paramref name="saleLineUid"/> belongs to: its number, business day, the customer
    /// named on it and the warranty the line promised; <c>null</c> when the line's sale can't be read.
    /// </summary>
    public SerialSaleFacts? FactsFor(Guid saleLineUid) => writer.Read(connection => CatalogRead.One(
        connection,
        "SELECT s.uid, s.business_number, s.business_day, s.customer_name, sale_line.warranty_json, sale_line.warranty_months, " +
        SaleLineInstallation.Columns + "\n" +
        "FROM sale_line JOIN sale s ON s.uid = sale_line.sale_uid\n" +
        "WHERE sale_line.uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, saleLineUid),
        statement =>
        {
            // Column 3 is the customer name; columns 4 to 6 are the warranty JSON, the warranty
            // months and the first SaleLineInstallation column, which is why
            // SaleLineInstallation.Columns follows warranty_months in the SELECT. A blank customer
            // and a warranty with no covers both come back as null. The business day is stored as
            // a day number and rebuilt with DateOnly.FromDayNumber.
            var customer = raw.sqlite3_column_text(statement, 3).utf8_to_string();
            var warranty = SaleLineInstallation.Read(statement, 4, 5, 6, out _);
            return new SerialSaleFacts(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                raw.sqlite3_column_text(statement, 1).utf8_to_string() ?? string.Empty,
                DateOnly.FromDayNumber(raw.sqlite3_column_int(statement, 2)),
                string.IsNullOrWhiteSpace(customer) ? null : customer,
                warranty.Covers.Count > 0 ? warranty : null);
        }));

    /// <inheritdoc />
    public Serial? FindByCode(string code)
    {
        // A blank code returns null without opening a read.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // The code is matched after trimming, so " AB12 " finds a unit stored as "AB12".
        var trimmed = code.Trim();
        return writer.Read(connection =>
        {
            // The first branch matches the unit's own serial number and the second matches any
            // extra code. UNION removes a uid found by both branches, and LIMIT 1 applies to the
            // combined result. The query has no ORDER BY, so when one code belongs to two units it
            // does not fix which unit is taken.
            var found = CatalogRead.Many(connection,
                "SELECT uid FROM serial WHERE serial_no = ?1 UNION SELECT serial_uid FROM serial_code WHERE code = ?1 LIMIT 1;",
                statement => raw.sqlite3_bind_text(statement, 1, trimmed),
                statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));
            // The whole unit, with its codes, is read on the same connection.
            return found.Count == 0 ? null : FindWithin(connection, found[0], currency);
        });
    }

    /// <inheritdoc />
    public IReadOnlyList<Serial> List(SerialQuery query) => writer.Read<IReadOnlyList<Serial>>(connection =>
    {
        // Binding ?2 as 1 makes the state test always true, so sold units are included; binding it
        // as 0 leaves only units whose state is not Sold. Units sharing a created_at_utc fall back
        // to uid order, which keeps the order stable.
        var uids = CatalogRead.Many(connection,
            "SELECT uid FROM serial WHERE product_uid = ?1 AND (?2 = 1 OR state <> ?3) ORDER BY created_at_utc, uid;",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, query.ProductUid);
                raw.sqlite3_bind_int(statement, 2, query.IncludeSold ? 1 : 0);
                raw.sqlite3_bind_int(statement, 3, (int)SerialState.Sold);
            },
            statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));
        // Each uid is read whole, and any read that comes back null is dropped by OfType.
        return [.. uids.Select(uid => FindWithin(connection, uid, currency)).OfType<Serial>()];
    });

    /// <inheritdoc />
    public void Add(Serial serial)
    {
        ArgumentNullException.ThrowIfNull(serial);
        // A unit with a received time keeps it as its creation time; otherwise the clock's
        // effective time is used. Either is stored as whole Unix seconds.
        var createdAt = (serial.ReceivedAt ?? clock.Effective).ToUnixTimeSeconds();
        Run(InsertRows(serial, createdAt));
    }

    /// <inheritdoc />
    public void Update(Serial serial)
    {
        ArgumentNullException.ThrowIfNull(serial);
        // The whole row is rewritten, then every stored code is deleted and the current list is
        // inserted from position 0. The delete must come first so the new positions 0..n-1 do not
        // sit beside the old rows. All of these rows run in one transaction.
        var rows = new List<FinalisationRow> { WholeRow(serial) };
        rows.Add(new FinalisationRow("DELETE FROM serial_code WHERE serial_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, serial.Uid)));
        rows.AddRange(CodeRows(serial.Uid, serial.Codes, 0));
        Run(rows);
    }

    /// <summary>The unit as stored, with its codes in position order; null when no such unit exists.</summary>
    internal static Serial? FindWithin(DatastoreConnection connection, Guid serialUid, Currency currency)
    {
        // Codes are read before the unit row because the Serial constructor takes them.
        var codes = CatalogRead.Many(connection,
            "SELECT code, kind FROM serial_code WHERE serial_uid = ?1 ORDER BY position;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => new DeviceCode(raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? string.Empty,
                (DeviceCodeKind)raw.sqlite3_column_int(statement, 1)));
        // A NULL created_at_utc leaves the unit with no received time; a non-null one is read as
        // Unix seconds.
        var rows = CatalogRead.Many(connection, SerialColumns + " WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => new Serial(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                Text(statement, 2),
                codes,
                (SerialState)raw.sqlite3_column_int(statement, 3),
                CatalogRead.NullableUid(statement, 4),
                CatalogRead.NullableUid(statement, 5),
                CatalogRead.NullableMoney(statement, 6, currency),
                CatalogRead.NullableUid(statement, 7),
                CatalogRead.NullableUid(statement, 8),
                CatalogRead.NullableMoney(statement, 10, currency),
                OptionalInt(statement, 11),
                OptionalInt(statement, 12),
                Text(statement, 13),
                OptionalInt(statement, 14) is { } condition ? (DeviceCondition)condition : null,
                CatalogRead.NullableMoney(statement, 15, currency),
                Text(statement, 16) is { Length: > 0 } json ? DeviceFacts.Parse(json) : null,
                CatalogRead.NullableMoney(statement, 17, currency),
                raw.sqlite3_column_int(statement, 18) == 1,
                raw.sqlite3_column_type(statement, 9) == raw.SQLITE_NULL
                    ? null
                    : DateTimeOffset.FromUnixTimeSeconds(raw.sqlite3_column_int64(statement, 9))));
        // A missing serial row gives null even when stray code rows exist for that uid.
        if (rows.Count == 0)
        {
            return null;
        }

        // Bought from a customer when its supplier is a customer seller, as the sale's own check reads it.
        return rows[0] with
        {
            BoughtFromCustomer = rows[0].SupplierUid is { } supplier && CatalogRead.Count(connection,
                "SELECT COALESCE(customer_seller, 0) FROM supplier WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, supplier)) == 1,
        };
    }

    /// <summary>
    /// The rows that write a new unit: its serial row whole, then its codes in position order,
    /// the serial number first.
    /// </summary>
    internal static IReadOnlyList<FinalisationRow> InsertRows(Serial serial, long createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(serial);
        // created_at_utc takes ?20 and not ?19 because BindWhole binds ?1 to ?18 in the UPDATE's
        // layout. That lets one binder serve both INSERT and UPDATE. SQLite allows gaps in
        // numbered parameters, so ?19 is simply never used.
        var rows = new List<FinalisationRow>
        {
            new("""
                INSERT INTO serial (
                  uid, product_uid, serial_no, state, location_uid, sold_sale_line_uid, received_cost_e4, supplier_uid,
                  receipt_uid, created_at_utc, selling_price_e4, battery_health_percent, battery_cycle_count,
                  condition_note, condition, min_price_e4, facts_json, cost_e4, cost_carried_over)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?20, ?10, ?11, ?12, ?13, ?14, ?15, ?16, ?17, ?18);
                """,
                statement =>
                {
                    BindWhole(statement, serial);
                    raw.sqlite3_bind_int64(statement, 20, createdAtUtc);
                }),
        };
        // A new unit's codes take positions 0, 1, 2 and so on in list order.
        rows.AddRange(CodeRows(serial.Uid, serial.Codes, 0));
        return rows;
    }

    /// <summary>
    /// The rows that take a unit already on file back in: its row takes the returning unit's
    /// state and facts, and the codes newly reported join its codes from <paramref name="nextPosition"/>.
    /// </summary>
    internal static IReadOnlyList<FinalisationRow> ReadmitRows(Serial returning, IReadOnlyList<DeviceCode> addedCodes, int nextPosition)
    {
        // Existing codes stay as they are, and only the added codes are inserted. For example, a
        // unit with codes at positions 0 and 1, given nextPosition 2 and two added codes, gets
        // those codes at positions 2 and 3. The caller chooses nextPosition, and that value
        // decides where the added codes sort.
        ArgumentNullException.ThrowIfNull(returning);
        ArgumentNullException.ThrowIfNull(addedCodes);
        var rows = new List<FinalisationRow> { WholeRow(returning) };
        rows.AddRange(CodeRows(returning.Uid, addedCodes, nextPosition));
        return rows;
    }

    /// <summary>The unit's facts as the sale copies them, with the PTA answer kept only where the country asks for it.</summary>
    internal static string UnitFactsJsonWithin(DatastoreConnection connection, Guid serialUid, string country)
    {
        // The codes are passed into UnitFactsCopy.Take together with the country, which decides
        // what is kept.
        var codes = CatalogRead.Many(connection,
            "SELECT code, kind FROM serial_code WHERE serial_uid = ?1 ORDER BY position;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => new DeviceCode(raw.sqlite3_column_text(statement, 0).utf8_to_string() ?? string.Empty,
                (DeviceCodeKind)raw.sqlite3_column_int(statement, 1)));
        // Unlike FindWithin, an empty facts_json becomes DeviceFacts.Empty here and not null, so
        // Take always receives a fact sheet.
        var facts = CatalogRead.Many(connection,
            "SELECT condition, battery_health_percent, battery_cycle_count, condition_note, facts_json FROM serial WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => UnitFactsCopy.Take(
                OptionalInt(statement, 0) is { } condition ? (DeviceCondition)condition : null,
                OptionalInt(statement, 1),
                OptionalInt(statement, 2),
                Text(statement, 3),
                Text(statement, 4) is { Length: > 0 } json ? DeviceFacts.Parse(json) : DeviceFacts.Empty,
                country,
                codes));
        // An unknown unit gives an empty string, and so does a null from UnitFactsCopyJson.Write.
        return facts.Count == 0 ? string.Empty : UnitFactsCopyJson.Write(facts[0]) ?? string.Empty;
    }

    /// <summary>The condition and facts a unit's warranty decides on; null when no such unit exists.</summary>
    internal static (DeviceCondition? Condition, DeviceFacts Facts)? WarrantyBasisWithin(DatastoreConnection connection, Guid serialUid)
    {
        var rows = CatalogRead.Many(connection, "SELECT condition, facts_json FROM serial WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => (
                OptionalInt(statement, 0) is { } condition ? (DeviceCondition?)condition : null,
                Text(statement, 1) is { Length: > 0 } json ? DeviceFacts.Parse(json) : DeviceFacts.Empty));
        // Null means no serial row. A unit with no condition and no facts still returns a pair: a
        // null condition with DeviceFacts.Empty.
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>
    /// These explicit implementations forward to the static methods. Code that holds a connection
    /// can call the statics directly, and code that holds only the interface reaches the same
    /// logic.
    /// </summary>
    IReadOnlyList<FinalisationRow> IUnitRows.InsertRows(Serial serial, long createdAtUtc) => InsertRows(serial, createdAtUtc);

    IReadOnlyList<FinalisationRow> IUnitRows.ReadmitRows(Serial returning, IReadOnlyList<DeviceCode> addedCodes, int nextPosition) =>
        ReadmitRows(returning, addedCodes, nextPosition);

    FinalisationRow IUnitRows.StateRow(Guid serialUid, SerialState state, Guid? locationUid) => StateRow(serialUid, state, locationUid);

    FinalisationRow IUnitRows.LeaveRow(Guid serialUid, SerialState state, Guid? locationUid, params SerialState[] leaving) =>
        LeaveRow(serialUid, state, locationUid, leaving);

    FinalisationRow IUnitRows.LocationRow(Guid serialUid, Guid locationUid) => LocationRow(serialUid, locationUid);

    (SerialState State, Guid? LocationUid)? IUnitRows.StateWithin(DatastoreConnection connection, Guid serialUid) =>
        StateWithin(connection, serialUid);

    Guid? IUnitRows.ProductWithin(DatastoreConnection connection, Guid serialUid) => ProductWithin(connection, serialUid);

    string IUnitRows.UnitFactsJsonWithin(DatastoreConnection connection, Guid serialUid, string country) =>
        UnitFactsJsonWithin(connection, serialUid, country);

    (DeviceCondition? Condition, DeviceFacts Facts)? IUnitRows.WarrantyBasisWithin(DatastoreConnection connection, Guid serialUid) =>
        WarrantyBasisWithin(connection, serialUid);

    bool IUnitRows.SoldUnderSaleWithin(DatastoreConnection connection, Guid serialUid, Guid saleUid) =>
        SoldUnderSaleWithin(connection, serialUid, saleUid);

    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock before the first statement. Any failing row rolls the
    /// whole list back and rethrows, so a unit is never left with its serial row updated but its
    /// codes half-replaced. GetAwaiter().GetResult() blocks on the submitted work and rethrows its
    /// exception unwrapped.
    /// </summary>
    private void Run(IReadOnlyList<FinalisationRow> rows) =>
        writer.Submit(connection =>
        {
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                foreach (var row in rows)
                {
                    SecurityRowStamp.Execute(connection, row.Sql, row.Bind);
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }
        }).GetAwaiter().GetResult();

    /// <summary>
    /// created_at_utc is not in the SET list, so an update keeps the unit's original creation time.
    /// </summary>
    private static FinalisationRow WholeRow(Serial serial) =>
        new("""
            UPDATE serial SET product_uid = ?2, serial_no = ?3, state = ?4, location_uid = ?5, sold_sale_line_uid = ?6,
              received_cost_e4 = ?7, supplier_uid = ?8, receipt_uid = ?9, selling_price_e4 = ?10,
              battery_health_percent = ?11, battery_cycle_count = ?12, condition_note = ?13, condition = ?14,
              min_price_e4 = ?15, facts_json = ?16, cost_e4 = ?17, cost_carried_over = ?18
            WHERE uid = ?1;
            """,
            statement => BindWhole(statement, serial));

    /// <summary>
    /// Null serial numbers and condition notes are stored as empty text, not NULL. Money is stored
    /// as its ScaledUnits in the e4 columns, or as NULL when absent. FactsJson is bound as given.
    /// </summary>
    private static void BindWhole(sqlite3_stmt statement, Serial serial)
    {
        SecurityRowStamp.BindUid(statement, 1, serial.Uid);
        SecurityRowStamp.BindUid(statement, 2, serial.ProductUid);
        raw.sqlite3_bind_text(statement, 3, serial.SerialNo ?? string.Empty);
        raw.sqlite3_bind_int(statement, 4, (int)serial.State);
        CatalogRead.BindNullableUid(statement, 5, serial.LocationUid);
        CatalogRead.BindNullableUid(statement, 6, serial.SoldSaleLineUid);
        BindOptional(statement, 7, serial.ReceivedCost?.ScaledUnits);
        CatalogRead.BindNullableUid(statement, 8, serial.SupplierUid);
        CatalogRead.BindNullableUid(statement, 9, serial.ReceiptUid);
        BindOptional(statement, 10, serial.SellingPrice?.ScaledUnits);
        BindOptional(statement, 11, serial.BatteryHealthPercent);
        BindOptional(statement, 12, serial.BatteryCycleCount);
        raw.sqlite3_bind_text(statement, 13, serial.ConditionNote ?? string.Empty);
        BindOptional(statement, 14, serial.Condition is { } condition ? (int)condition : null);
        BindOptional(statement, 15, serial.MinPrice?.ScaledUnits);
        raw.sqlite3_bind_text(statement, 16, serial.FactsJson);
        BindOptional(statement, 17, serial.Cost?.ScaledUnits);
        raw.sqlite3_bind_int(statement, 18, serial.CostCarriedOver ? 1 : 0);
    }

    /// <summary>
    /// Each code's position is firstPosition plus its index in the list. For example, firstPosition
    /// 3 with codes [A, B] writes A at 3 and B at 4.
    /// </summary>
    private static IEnumerable<FinalisationRow> CodeRows(Guid serialUid, IReadOnlyList<DeviceCode> codes, int firstPosition) =>
        codes.Select((code, index) => new FinalisationRow(
            "INSERT INTO serial_code (serial_uid, code, kind, position) VALUES (?1, ?2, ?3, ?4);",
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, serialUid);
                raw.sqlite3_bind_text(statement, 2, code.Code);
                raw.sqlite3_bind_int(statement, 3, (int)code.Kind);
                raw.sqlite3_bind_int(statement, 4, firstPosition + index);
            }));

    /// <summary>
    /// NULL and empty text both become "", which is why callers test Length &gt; 0 before parsing
    /// JSON.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? string.Empty
            : raw.sqlite3_column_text(statement, index).utf8_to_string() ?? string.Empty;

    /// <summary>
    /// Returns null for SQL NULL, so an absent battery or condition is kept distinct from zero.
    /// </summary>
    private static int? OptionalInt(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : raw.sqlite3_column_int(statement, index);

    /// <summary>
    /// A unit's codes from the listing's joined text: entries of
    /// <c>position:kind:code</c>, separated by U+001F, returned in position order. An entry
    /// that does not carry all three parts is skipped.
    /// </summary>
    internal static IReadOnlyList<DeviceCode> ParseCodes(string joined)
    {
        // Both null and "" give an empty list.
        if (string.IsNullOrEmpty(joined))
        {
            return [];
        }

        var codes = new List<(int Position, DeviceCode Code)>();
        foreach (var entry in joined.Split(UnitSeparator))
        {
            // The code itself may hold a colon, so only the first two separate fields.
            var parts = entry.Split(':', 3);
            // An entry is skipped when it has fewer than three parts or a position or kind that is
            // not an integer. For example, "1:2:AB:CD" gives position 1, kind 2 and code "AB:CD",
            // while "x:2:AB" is skipped.
            if (parts.Length == 3
                && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var position)
                && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var kind))
            {
                codes.Add((position, new DeviceCode(parts[2], (DeviceCodeKind)kind)));
            }
        }

        // OrderBy is a stable sort, so entries sharing a position keep their order from the joined
        // text. For example, "1:0:X", U+001F, "0:0:Y" yields Y then X.
        return [.. codes.OrderBy(each => each.Position).Select(each => each.Code)];
    }

    /// <summary>The unit's state and location on this connection, or null when no such unit exists.</summary>
    internal static (SerialState State, Guid? LocationUid)? StateWithin(DatastoreConnection connection, Guid serialUid)
    {
        // Null means the unit does not exist; a stored unit with no location returns its state
        // with a null location.
        var rows = CatalogRead.Many(connection, "SELECT state, location_uid FROM serial WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => ((SerialState)raw.sqlite3_column_int(statement, 0), CatalogRead.NullableUid(statement, 1)));
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>The product the unit is recorded under, or null when the unit or its product is unknown.</summary>
    internal static Guid? ProductWithin(DatastoreConnection connection, Guid serialUid)
    {
        // A null result can mean either that no serial row exists or that the row's product_uid is
        // NULL; the return value does not tell the two apart.
        var rows = CatalogRead.Many(connection, "SELECT product_uid FROM serial WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, serialUid),
            statement => CatalogRead.NullableUid(statement, 0));
        return rows.Count == 0 ? null : rows[0];
    }

    /// <summary>True when a line of the given sale sold the unit.</summary>
    internal static bool SoldUnderSaleWithin(DatastoreConnection connection, Guid serialUid, Guid saleUid) =>
        CatalogRead.Count(connection, "SELECT count(*) FROM sale_line WHERE sale_uid = ?1 AND serial_uid = ?2;",
            statement =>
            {
                // True when at least one line of the given sale has this unit; a unit on several
                // lines of that sale also counts.
                SecurityRowStamp.BindUid(statement, 1, saleUid);
                SecurityRowStamp.BindUid(statement, 2, serialUid);
            }) > 0;
    /// <summary>Moves a unit to a location without changing its state.</summary>
    internal static FinalisationRow LocationRow(Guid serialUid, Guid locationUid) =>
        new("UPDATE serial SET location_uid = ?2 WHERE uid = ?1;", statement =>
        {
            // The state column is left untouched.
            SecurityRowStamp.BindUid(statement, 1, serialUid);
            SecurityRowStamp.BindUid(statement, 2, locationUid);
        });

    /// <summary>Sets a unit's state and location; a null location clears it.</summary>
    internal static FinalisationRow StateRow(Guid serialUid, SerialState state, Guid? locationUid) =>
        new("UPDATE serial SET state = ?2, location_uid = ?3 WHERE uid = ?1;", statement =>
        {
            // Unlike LeaveRow, this sets the state whatever the unit's current state is.
            SecurityRowStamp.BindUid(statement, 1, serialUid);
            raw.sqlite3_bind_int(statement, 2, (int)state);
            CatalogRead.BindNullableUid(statement, 3, locationUid);
        });

    /// <summary>
    /// Sets a unit's state and location only while it is in one of the <paramref name="leaving"/>
    /// states; with none named, no row changes.
    /// </summary>
    internal static FinalisationRow LeaveRow(Guid serialUid, SerialState state, Guid? locationUid, params SerialState[] leaving)
    {
        // The leaving states are written into the SQL as invariant integer literals because an IN
        // list cannot take a bound array. For example, two states with values 1 and 3 give "state
        // IN (1, 3)". With none named, the text becomes "IN (NULL)", which matches no row because
        // comparing with NULL is never true.
        var from = leaving.Length == 0
            ? "NULL"
            : string.Join(", ", leaving.Select(each => ((int)each).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // When the unit is not in a leaving state, the statement still runs but changes nothing.
        return new("UPDATE serial SET state = ?2, location_uid = ?3 WHERE uid = ?1 AND state IN (" + from + ");", statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, serialUid);
            raw.sqlite3_bind_int(statement, 2, (int)state);
            CatalogRead.BindNullableUid(statement, 3, locationUid);
        });
    }

    /// <summary>
    /// The row that writes a unit's sale-facing facts - its price, battery, condition, floor and
    /// fact sheet - while the shop still holds it; a unit that has left changes no row.
    /// </summary>
    internal static FinalisationRow UpdateFactsRow(Serial after)
    {
        ArgumentNullException.ThrowIfNull(after);
        // The held states come from SerialStateRules.Held and are inlined as integer literals, in
        // the same way as LeaveRow.
        var held = string.Join(", ", SerialStateRules.Held.Select(state => ((int)state).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return new FinalisationRow(
            "UPDATE serial SET selling_price_e4 = ?2, battery_health_percent = ?3, battery_cycle_count = ?4,\n"
            + "  condition_note = ?5, condition = ?6, min_price_e4 = ?7, facts_json = ?8\n"
            + "WHERE uid = ?1 AND state IN (" + held + ");",
            statement =>
            {
                // Only the sale-facing columns are bound. Cost, state, location, supplier and
                // codes are left as they are.
                SecurityRowStamp.BindUid(statement, 1, after.Uid);
                BindOptional(statement, 2, after.SellingPrice?.ScaledUnits);
                BindOptional(statement, 3, after.BatteryHealthPercent);
                BindOptional(statement, 4, after.BatteryCycleCount);
                raw.sqlite3_bind_text(statement, 5, after.ConditionNote ?? string.Empty);
                BindOptional(statement, 6, after.Condition is { } condition ? (int)condition : null);
                BindOptional(statement, 7, after.MinPrice?.ScaledUnits);
                raw.sqlite3_bind_text(statement, 8, after.FactsJson);
            });
    }

    /// <summary>
    /// An int? argument converts to long?, so the same helper binds both counts and scaled money. A
    /// null value binds SQL NULL.
    /// </summary>
    private static void BindOptional(sqlite3_stmt statement, int index, long? value)
    {
        if (value is { } number)
        {
            raw.sqlite3_bind_int64(statement, index, number);
            return;
        }

        raw.sqlite3_bind_null(statement, index);
    }
}
