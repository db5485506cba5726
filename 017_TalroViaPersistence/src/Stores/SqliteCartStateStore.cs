/*
 * Saves and restores each register's open cart across a header table and a line table. SaveAsync
 * takes the timing stamp, then on the writer's connection opens a write transaction, clears the
 * register's old rows through DeleteOn, inserts the header and then the lines through WriteLines,
 * and commits or rolls back. ReadAsync goes through ReadOn, which reads the header first and only
 * then the lines, because the line money is rebuilt in the header's currency. HeaderColumns and
 * LineColumns fix the positions that the 1-based bind indexes and 0-based read indexes must match.
 * WriteLines and ReadLines take the table and key column as arguments, so any table with the same
 * line shape can use them.
 */
using System.Globalization;
using TalroVia.Application.Sales;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Core.Time;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The open cart of each register, kept as it is built so a crash or a restart gives it back:
/// the cart's own fields in <c>cart_state</c> (one row per register) and its lines in
/// <c>cart_state_line</c>, in cart order. Every save replaces the register's cart whole.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed class SqliteCartStateStore : ICartStateWriter
{
    /// <summary>The register key of a cart built with no register chosen.</summary>
    public static readonly Guid NoRegister = Guid.Empty;

    /// <summary>
    /// Sixteen header columns, in the order that both the insert's ?1 to ?16 and ReadOn's indexes 0
    /// to 15 assume; the six device and timing columns follow only in the insert, so they are never
    /// read back.
    /// </summary>
    private const string HeaderColumns =
        "register_uid, branch_uid, mode, customer_display_name, customer_uid, group_uid, group_name, group_pct_e4, " +
        "selected_line, currency_code, currency_places, rounding_mode, discount_kind, discount_value, order_type, salesperson_uid";

    /// <summary>
    /// Forty-one line columns. The insert binds the key at ?1 and the position at ?2 first, so the
    /// column at place n in this list binds at ?(n+2) and reads at index n-1: unit_code, sixth,
    /// binds at 8 and reads at 5. Adding a column shifts every later index in both BindLine and
    /// ReadLine.
    /// </summary>
    private const string LineColumns =
        "line_id, product_uid, product_name, sku, quantity_e6, unit_code, unit_places, unit_factor_to_base, base_code, base_places, " +
        "unit_price_e4, price_tax_inclusive, tax_rates, batch_uid, batch_no, serial_uid, serial_no, imei2, device_json, " +
        "warranty_months, image_hash, tile_colour, has_note, has_stock_warning, price_source, minimum_e4, discount_kind, " +
        "discount_value, discount_prohibited, below_minimum_approver_uid, below_minimum_figure_e4, from_correction, mrp_e4, " +
        "promotion_uid, promotion_name, promotion_kind, promotion_value, promotion_ends_on, discount_choice, fired, fired_at_utc";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// SaveAsync calls Take on it once per save, and the result fills the header row's device and
    /// time columns.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteCartStateStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The register's saved cart, or null when it has none.</summary>
    public Task<CartStateProjection?> ReadAsync(Guid registerUid, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only once, before the read; Read hands back its value directly,
        // which is then wrapped in an already completed task.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(writer.Read(connection => ReadOn(connection, registerUid)));
    }

    /// <inheritdoc />
    public Task SaveAsync(CartStateProjection state, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Taken once, outside the submitted work, and used only for the header row's timing
        // columns.
        var timestamps = stamp.Take();
        return writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock at the start, so the delete and all the inserts below
            // commit as one unit, and no other writer can slip in between them.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Clearing the old header and lines first is what makes every save a whole
                // replacement: without it, lines from a longer earlier cart would remain beside
                // the new ones.
                DeleteOn(connection, state.RegisterUid);
                // ?1 to ?22 are the sixteen header values followed by the six device and time
                // columns.
                SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                    INSERT INTO cart_state ({HeaderColumns},
                      device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                    VALUES ({Holes(1, 22)});
                    """),
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, state.RegisterUid);
                        SecurityRowStamp.BindUid(statement, 2, state.BranchUid);
                        sqlite3_bind_int(statement, 3, (int)state.Mode);
                        sqlite3_bind_text(statement, 4, state.CustomerDisplayName ?? string.Empty);
                        // Fills ?5 to ?8, the customer uid and the three group columns.
                        CustomerGroupColumns.Bind(statement, 5, state.CustomerUid, state.CustomerGroup);
                        sqlite3_bind_int(statement, 9, state.SelectedLineIndex);
                        sqlite3_bind_text(statement, 10, state.Currency.Code);
                        sqlite3_bind_int(statement, 11, state.Currency.DecimalPlaces);
                        sqlite3_bind_int(statement, 12, (int)state.RoundingMode);
                        // ?13 and ?14 hold the invoice discount's kind and value.
                        ManualDiscountColumns.Bind(statement, 13, 14, state.InvoiceDiscount);
                        // A cart with no order type stores NULL rather than a number, and ReadOn
                        // turns NULL back into null.
                        if (state.OrderType is { } orderType) sqlite3_bind_int(statement, 15, (int)orderType);
                        else sqlite3_bind_null(statement, 15);
                        SecurityRowStamp.BindUid(statement, 16, state.SalespersonUid);
                        // Binds ?17 to ?22 from the timestamps taken before the work was
                        // submitted.
                        stamp.BindDeviceAndTime(statement, 17, timestamps);
                    });
                // The lines land in the same transaction, keyed by the register uid, with
                // positions counted from 0.
                WriteLines(connection, "cart_state_line", "register_uid", state.RegisterUid, state.Lines);

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // A failure in the delete or in any insert undoes the whole save, so the register
                // keeps its previous cart; rethrowing faults the returned task.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            // The value is unused; it only gives Submit's work a result.
            return 0;
        }, cancellationToken);
    }

    /// <summary>The register's saved cart read on the caller's connection, or null when it has none.</summary>
    internal static CartStateProjection? ReadOn(DatastoreConnection connection, Guid registerUid)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Reads at most the one header row for the register; when there is none, the method
        // returns null and no line query runs.
        var header = CatalogRead.One(connection,
            FormattableString.Invariant($"SELECT {HeaderColumns} FROM cart_state WHERE register_uid = ?1;"),
            statement => SecurityRowStamp.BindUid(statement, 1, registerUid),
            statement =>
            {
                // The currency is rebuilt first because the invoice discount below and all the
                // line money are read in it.
                var currency = Currency.Create(sqlite3_column_text(statement, 9).utf8_to_string(), sqlite3_column_int(statement, 10));
                // Indexes 4 to 7 hold the customer uid and the group columns.
                var (customerUid, group) = CustomerGroupColumns.Read(statement, 4);
                return new CartStateProjection
                {
                    RegisterUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
                    BranchUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
                    Mode = (SaleMode)sqlite3_column_int(statement, 2),
                    CustomerDisplayName = Text(statement, 3),
                    CustomerUid = customerUid,
                    CustomerGroup = group,
                    SelectedLineIndex = sqlite3_column_int(statement, 8),
                    Currency = currency,
                    RoundingMode = (RoundingMode)sqlite3_column_int(statement, 11),
                    InvoiceDiscount = ManualDiscountColumns.Read(statement, 12, 13, currency),
                    OrderType = sqlite3_column_type(statement, 14) == SQLITE_NULL ? null : (FoodServiceOrderType)sqlite3_column_int(statement, 14),
                    SalespersonUid = CatalogRead.NullableUid(statement, 15) ?? Guid.Empty,
                    Lines = [],
                };
            });
        if (header is null)
        {
            return null;
        }

        // The header was built with an empty line list; this copy keeps every other field and adds
        // the lines in position order.
        return header with { Lines = ReadLines(connection, "cart_state_line", "register_uid", registerUid, header.Currency) };
    }

    /// <summary>Removes the register's saved cart on the caller's connection.</summary>
    internal static void DeleteOn(DatastoreConnection connection, Guid registerUid)
    {
        // Opens no transaction of its own. SaveAsync calls it inside one; called outside a
        // transaction, each of the two deletes commits on its own.
        ArgumentNullException.ThrowIfNull(connection);
        // Lines are removed before the header; a register with no saved cart simply deletes
        // nothing.
        SecurityRowStamp.Execute(connection, "DELETE FROM cart_state_line WHERE register_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, registerUid));
        SecurityRowStamp.Execute(connection, "DELETE FROM cart_state WHERE register_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, registerUid));
    }

    /// <summary>
    /// Writes basket lines, in order, under one key of a line table shaped like <c>cart_state_line</c>
    /// (the held-order lines share the shape), inside the caller's transaction.
    /// </summary>
    internal static void WriteLines(DatastoreConnection connection, string table, string keyColumn, Guid key, IReadOnlyList<CartLineInput> lines)
    {
        // The table and key column go into the SQL text because identifiers cannot be bound
        // parameters. ?1 to ?43 are the key, the position, then the 41 line columns, and the same
        // text serves every line.
        var sql = FormattableString.Invariant($"INSERT INTO {table} ({keyColumn}, position, {LineColumns}) VALUES ({Holes(1, 43)});");
        // Positions run 0, 1, 2 in list order, which ReadLines' ORDER BY position restores; an
        // empty list inserts nothing.
        for (var position = 0; position < lines.Count; position++)
        {
            // Each iteration gets its own copy, so the lambda sees this line's index even though a
            // for-loop variable is one variable shared across iterations.
            var at = position;
            SecurityRowStamp.Execute(connection, sql, statement => BindLine(statement, key, at, lines[at]));
        }
    }

    /// <summary>The basket lines stored under one key of a line table shaped like <c>cart_state_line</c>, in order.</summary>
    internal static IReadOnlyList<CartLineInput> ReadLines(DatastoreConnection connection, string table, string keyColumn, Guid key, Currency currency) =>
        CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {LineColumns} FROM {table} WHERE {keyColumn} = ?1 ORDER BY position;"),
            statement => SecurityRowStamp.BindUid(statement, 1, key),
            statement => ReadLine(statement, currency));

    /// <summary>
    /// Binds one line's 43 parameters. Judging by the gaps in the column order, helpers given a
    /// single index fill a run of columns: BindBatch ?16 to ?17, BindDevice ?18 to ?21,
    /// BindBelowMinimumAuthorisation ?32 to ?33 and BindPromotion ?36 to ?40.
    /// </summary>
    private static void BindLine(sqlite3_stmt statement, Guid registerUid, int position, CartLineInput line)
    {
        var unit = line.Quantity.Unit;
        SecurityRowStamp.BindUid(statement, 1, registerUid);
        sqlite3_bind_int(statement, 2, position);
        sqlite3_bind_int64(statement, 3, line.Id);
        SecurityRowStamp.BindUid(statement, 4, line.ProductUid);
        sqlite3_bind_text(statement, 5, line.ProductName ?? string.Empty);
        sqlite3_bind_text(statement, 6, line.Sku ?? string.Empty);
        // The quantity is kept as its scaled integer units, next to the unit's code, places and
        // factor and the base unit's code and places, so ReadLine can rebuild the unit from the
        // row alone.
        sqlite3_bind_int64(statement, 7, line.Quantity.ScaledUnits);
        sqlite3_bind_text(statement, 8, unit.Code);
        sqlite3_bind_int(statement, 9, unit.DecimalPlaces);
        sqlite3_bind_int64(statement, 10, unit.FactorToBase);
        sqlite3_bind_text(statement, 11, unit.BaseUnit.Code);
        sqlite3_bind_int(statement, 12, unit.BaseUnit.DecimalPlaces);
        sqlite3_bind_int64(statement, 13, line.UnitPrice.ScaledUnits);
        sqlite3_bind_int(statement, 14, line.PriceIsTaxInclusive ? 1 : 0);
        // Each tax rate is written as its scaled integer in invariant culture and the rates are
        // joined by commas: rates scaled 1500 and 250 store as "1500,250", and a line with no
        // rates stores an empty string.
        sqlite3_bind_text(statement, 15, string.Join(',', line.TaxComponentRates.Select(rate => rate.ScaledRate.ToString(CultureInfo.InvariantCulture))));
        BasketLineColumns.BindBatch(statement, 16, line);
        BasketLineColumns.BindDevice(statement, 18, line);
        // NULL, not zero, marks a line with no warranty months set.
        if (line.WarrantyMonths is { } months) sqlite3_bind_int(statement, 22, months);
        else sqlite3_bind_null(statement, 22);
        sqlite3_bind_text(statement, 23, line.ImageHash ?? string.Empty);
        sqlite3_bind_text(statement, 24, line.TileColour ?? string.Empty);
        sqlite3_bind_int(statement, 25, line.HasNote ? 1 : 0);
        sqlite3_bind_int(statement, 26, line.HasStockWarning ? 1 : 0);
        // ?27 and ?28 hold the price source and the minimum unit price.
        BasketLineColumns.Bind(statement, 27, 28, line);
        ManualDiscountColumns.Bind(statement, 29, 30, line.Discount);
        sqlite3_bind_int(statement, 31, line.DiscountProhibited ? 1 : 0);
        BasketLineColumns.BindBelowMinimumAuthorisation(statement, 32, line);
        sqlite3_bind_int(statement, 34, line.FromCorrection ? 1 : 0);
        BasketLineColumns.BindMrp(statement, 35, line);
        BasketLineColumns.BindPromotion(statement, 36, line);
        BasketLineColumns.BindDiscountChoice(statement, 41, line);
        sqlite3_bind_int(statement, 42, line.Fired ? 1 : 0);
        SecurityRowStamp.BindNullableInstant(statement, 43, line.FiredAtUtc);
    }

    /// <summary>
    /// Reads a row in LineColumns order, 0-based, so each index is one less than the column's place
    /// in that list and two less than its bind index.
    /// </summary>
    private static CartLineInput ReadLine(sqlite3_stmt statement, Currency currency)
    {
        var baseUnit = Unit.CreateBase(Text(statement, 8), sqlite3_column_int(statement, 9));
        var factor = sqlite3_column_int64(statement, 7);
        var unitCode = Text(statement, 5);
        // A factor of 1 under the base unit's own code rebuilds the base unit itself; any other
        // pair becomes a derived unit over it. For example, code kg with factor 1 over base kg
        // gives kg, and code box with factor 12 gives a box derived from it.
        var unit = factor == 1 && unitCode == baseUnit.Code
            ? baseUnit
            : Unit.CreateDerived(unitCode, sqlite3_column_int(statement, 6), baseUnit, factor);
        // Text turns NULL into an empty string, so both NULL and "" read back as no tax rates.
        var rates = Text(statement, 12);
        var (batchUid, batchNo) = BasketLineColumns.ReadBatch(statement, 13);
        // The currency is passed on because these helpers read money values in the cart's
        // currency.
        var (serialUid, serialNo, imei2, device) = BasketLineColumns.ReadDevice(statement, 15, currency);
        var (approver, figure) = BasketLineColumns.ReadBelowMinimumAuthorisation(statement, 29, currency);
        return new CartLineInput
        {
            Id = sqlite3_column_int64(statement, 0),
            ProductUid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
            ProductName = Text(statement, 2),
            Sku = Text(statement, 3),
            Quantity = Quantity.FromScaledUnits(sqlite3_column_int64(statement, 4), unit),
            UnitPrice = Money.FromScaledUnits(sqlite3_column_int64(statement, 10), currency),
            PriceIsTaxInclusive = sqlite3_column_int(statement, 11) != 0,
            TaxComponentRates = rates.Length == 0
                ? []
                : [.. rates.Split(',').Select(rate => TaxRate.FromScaledRate(long.Parse(rate, CultureInfo.InvariantCulture)))],
            BatchUid = batchUid,
            BatchNo = batchNo,
            SerialUid = serialUid,
            SerialNo = serialNo,
            Imei2 = imei2,
            Device = device,
            WarrantyMonths = SecurityRowStamp.ReadNullableInt(statement, 19),
            ImageHash = Text(statement, 20),
            TileColour = Text(statement, 21),
            HasNote = sqlite3_column_int(statement, 22) != 0,
            HasStockWarning = sqlite3_column_int(statement, 23) != 0,
            PriceSource = BasketLineColumns.ReadSource(statement, 24),
            MinimumUnitPrice = CatalogRead.NullableMoney(statement, 25, currency),
            Discount = ManualDiscountColumns.Read(statement, 26, 27, currency),
            DiscountProhibited = sqlite3_column_int(statement, 28) != 0,
            BelowMinimumApproverUid = approver,
            BelowMinimumApprovedLineFigure = figure,
            FromCorrection = sqlite3_column_int(statement, 31) != 0,
            Mrp = BasketLineColumns.ReadMrp(statement, 32, currency),
            Promotion = BasketLineColumns.ReadPromotion(statement, 33, currency),
            DiscountChoice = BasketLineColumns.ReadDiscountChoice(statement, 38),
            Fired = sqlite3_column_int(statement, 39) != 0,
            FiredAtUtc = SecurityRowStamp.ReadNullableInstant(statement, 40),
        };
    }

    /// <summary>
    /// NULL columns read as empty strings. Since the writes store null text as empty as well, a
    /// null name, SKU or display name comes back as empty, never as null.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Builds the placeholder list, for example "?1, ?2, ?3" for Holes(1, 3), with each number
    /// formatted in invariant culture.
    /// </summary>
    private static string Holes(int first, int last) =>
        string.Join(", ", Enumerable.Range(first, last - first + 1).Select(index => FormattableString.Invariant($"?{index}")));
}
