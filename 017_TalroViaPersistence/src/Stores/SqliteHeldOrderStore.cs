/*
 * Keeps held sales in SQLite. Hold writes a header row in held_order and its lines through
 * SqliteCartStateStore in one immediate transaction, and Read rebuilds the cart from the same
 * columns and lines. Writes go through the DatastoreWriter's Submit and block on its result, while
 * lookups use its Read. Each row carries two separate guards: a claim column that Claim sets only
 * when empty and Release clears, and an owner plus claim_fence pair that TakeOwnership replaces
 * only when the caller's expected fence matches. Index-row reads share ReadSummary, whose column
 * positions follow SummaryColumns.
 */
using System.Globalization;
using TalroVia.Application.Sales;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Sales set aside: one <c>held_order</c> row each (its index entry, the cart's own fields and who
/// holds it) with the basket in <c>held_order_line</c>, the same line shape the open cart keeps.
/// A claim marks an order being restored at one register; the ownership fence moves an order
/// between machines only from the fence the mover last saw.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed class SqliteHeldOrderStore : IHeldOrderStore
{
    /// <summary>
    /// The order of these columns fixes the indexes ReadSummary reads: uid is 0 and currency_places
    /// is 14, so adding or moving a column means shifting those reads.
    /// </summary>
    private const string SummaryColumns =
        "uid, reference, name, customer_display_name, line_count, total_e4, held_by_uid, held_at_utc, claimed_by_uid, " +
        "order_type, owner_ordinal, owner_epoch, claim_fence, currency_code, currency_places";

    /// <summary>
    /// Hold's insert appends these after the eleven header columns, so they take parameters 12 to
    /// 27; Read selects them alone at indexes 0 to 15. Both sets of numbers must change with any
    /// edit here.
    /// </summary>
    private const string CartColumns =
        "register_uid, branch_uid, mode, customer_display_name, customer_uid, group_uid, group_name, group_pct_e4, selected_line, " +
        "currency_code, currency_places, rounding_mode, discount_kind, discount_value, order_type, salesperson_uid";

    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    /// <summary>
    /// Supplies each write's device ordinal and time fields; Take is called before the write is
    /// submitted.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteHeldOrderStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        this.clock = clock;
        // confidence and deviceOrdinal pass straight to the stamp without a check here.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public void Hold(Guid uid, string reference, string name, Guid heldByUid, CartStateProjection cart, Money total)
    {
        ArgumentNullException.ThrowIfNull(cart);
        // Taken on the caller's thread before the queued write runs, so the recorded times mark
        // when Hold was called.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // Read before BEGIN so the owner columns start at this machine's device ordinal and
            // install epoch, or at the default owner when the registry has no self row.
            var owner = SelfOn(connection);
            // IMMEDIATE takes the write lock at once, so the header and its lines commit together
            // or not at all.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Holes(1, 33) expands to "?1, ?2, … ?33", one slot per column: eleven header
                // columns, sixteen cart columns and six stamp columns.
                SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                    INSERT INTO held_order (uid, reference, name, held_by_uid, held_at_utc, line_count, total_e4, claimed_by_uid,
                      owner_ordinal, owner_epoch, claim_fence, {CartColumns},
                      device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                    VALUES ({Holes(1, 33)});
                    """),
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, uid);
                        sqlite3_bind_text(statement, 2, reference ?? string.Empty);
                        sqlite3_bind_text(statement, 3, name ?? string.Empty);
                        SecurityRowStamp.BindUid(statement, 4, heldByUid);
                        // held_at_utc comes from clock.Effective, separately from the stamp's own
                        // time fields; List sorts on it.
                        sqlite3_bind_int64(statement, 5, SecurityRowStamp.ToMicroseconds(clock.Effective));
                        sqlite3_bind_int(statement, 6, cart.Lines.Count);
                        sqlite3_bind_int64(statement, 7, total.ScaledUnits);
                        // A new hold starts unclaimed, so the first Claim can succeed.
                        sqlite3_bind_null(statement, 8);
                        sqlite3_bind_int(statement, 9, owner.DeviceOrdinal);
                        sqlite3_bind_int64(statement, 10, owner.InstallEpoch);
                        // The ownership fence starts at 0, so a TakeOwnership caller expecting 0
                        // can move it.
                        sqlite3_bind_int64(statement, 11, 0);
                        SecurityRowStamp.BindUid(statement, 12, cart.RegisterUid);
                        SecurityRowStamp.BindUid(statement, 13, cart.BranchUid);
                        sqlite3_bind_int(statement, 14, (int)cart.Mode);
                        sqlite3_bind_text(statement, 15, cart.CustomerDisplayName ?? string.Empty);
                        // Fills slots 16 to 19 (customer uid and the group's uid, name and
                        // percent), since the next bind starts at 20.
                        CustomerGroupColumns.Bind(statement, 16, cart.CustomerUid, cart.CustomerGroup);
                        sqlite3_bind_int(statement, 20, cart.SelectedLineIndex);
                        sqlite3_bind_text(statement, 21, cart.Currency.Code);
                        sqlite3_bind_int(statement, 22, cart.Currency.DecimalPlaces);
                        sqlite3_bind_int(statement, 23, (int)cart.RoundingMode);
                        ManualDiscountColumns.Bind(statement, 24, 25, cart.InvoiceDiscount);
                        if (cart.OrderType is { } orderType) sqlite3_bind_int(statement, 26, (int)orderType);
                        else sqlite3_bind_null(statement, 26);
                        SecurityRowStamp.BindUid(statement, 27, cart.SalespersonUid);
                        // Fills the six stamp slots 28 to 33.
                        stamp.BindDeviceAndTime(statement, 28, timestamps);
                    });
                // Lines go into held_order_line, keyed by held_order_uid, inside the same
                // transaction as the header.
                SqliteCartStateStore.WriteLines(connection, "held_order_line", "held_order_uid", uid, cart.Lines);
                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // A failure in either the insert or the lines undoes both, and the exception then
                // reaches the caller through GetResult.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public IReadOnlyList<HeldOrderSummary> List(Guid registerUid, int limit) => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {SummaryColumns} FROM held_order WHERE register_uid = ?1 ORDER BY held_at_utc DESC, uid DESC LIMIT ?2;"),
        statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, registerUid);
            // A limit of zero or less binds long.MaxValue, which returns every held order of the
            // register.
            sqlite3_bind_int64(statement, 2, limit > 0 ? limit : long.MaxValue);
        },
        ReadSummary));

    /// <inheritdoc />
    public int Count(Guid registerUid) => writer.Read(connection => CatalogRead.Count(connection,
        "SELECT count(*) FROM held_order WHERE register_uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, registerUid)));

    /// <summary>The order's index row, or null when no held order has the uid.</summary>
    public HeldOrderSummary Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {SummaryColumns} FROM held_order WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadSummary))!;

    /// <summary>The held cart with its lines, or null when no held order has the uid.</summary>
    public CartStateProjection Read(Guid uid) => writer.Read(connection =>
    {
        // Lines start empty and are filled below only when a header row exists, so a missing uid
        // returns null without a second query.
        var cart = CatalogRead.One(connection,
            FormattableString.Invariant($"SELECT {CartColumns} FROM held_order WHERE uid = ?1;"),
            statement => SecurityRowStamp.BindUid(statement, 1, uid),
            statement =>
            {
                // The currency is built first because the invoice discount read from indexes 12
                // and 13 needs it.
                var currency = Currency.Create(sqlite3_column_text(statement, 9).utf8_to_string(), sqlite3_column_int(statement, 10));
                // Reads indexes 4 to 7, the four group columns that Hold binds as one block.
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
        // The lines are read with the cart's own currency; the with-expression copies the cart and
        // replaces only Lines.
        return cart is null
            ? null
            : cart with { Lines = SqliteCartStateStore.ReadLines(connection, "held_order_line", "held_order_uid", uid, cart.Currency) };
    })!;

    /// <inheritdoc />
    public bool Claim(Guid uid, Guid byUid, DateTimeOffset atUtc) => Change(
        "UPDATE held_order SET claimed_by_uid = ?2, claimed_at_utc = ?3 WHERE uid = ?1 AND claimed_by_uid IS NULL;",
        statement =>
        {
            // The update matches only an unclaimed row. Once one claim lands, any later Claim,
            // even by the same byUid, changes nothing and returns false until Release clears it. A
            // uid with no row also returns false.
            SecurityRowStamp.BindUid(statement, 1, uid);
            SecurityRowStamp.BindUid(statement, 2, byUid);
            sqlite3_bind_int64(statement, 3, SecurityRowStamp.ToMicroseconds(atUtc));
        }) > 0;

    /// <inheritdoc />
    public void Release(Guid uid) => Change(
        "UPDATE held_order SET claimed_by_uid = NULL, claimed_at_utc = NULL WHERE uid = ?1;",
        statement => SecurityRowStamp.BindUid(statement, 1, uid));

    /// <inheritdoc />
    public void Remove(Guid uid) => writer.Submit(connection =>
    {
        // Lines are deleted before the header inside one immediate transaction, so a failure in
        // either leaves both in place. A uid with no row deletes nothing and raises no error.
        SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
        try
        {
            SecurityRowStamp.Execute(connection, "DELETE FROM held_order_line WHERE held_order_uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, uid));
            SecurityRowStamp.Execute(connection, "DELETE FROM held_order WHERE uid = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, uid));
            SqliteCall.Execute(connection.Handle, "COMMIT;");
        }
        catch
        {
            SqliteCall.Execute(connection.Handle, "ROLLBACK;");
            throw;
        }

        return 0;
    }).GetAwaiter().GetResult();

    /// <summary>
    /// The next reference of the branch: one past the highest numbered reference any held order of
    /// the branch carries, so an order held on another machine is never handed the same number.
    /// </summary>
    public HeldOrderReference NextReference(Guid branchUid) => writer.Read(connection =>
    {
        // Each reference is parsed as plain digits, since NumberStyles.None allows no sign, spaces
        // or separators. Anything else, including digits past long.MaxValue, counts as 0. For
        // references "7", "12" and "A3" the numbers are 7, 12 and 0, so the next reference is
        // "13".
        var numbers = CatalogRead.Many(connection, "SELECT reference FROM held_order WHERE branch_uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, branchUid),
            statement => long.TryParse(Text(statement, 0), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0L);
        // A branch with no held orders gives 0, so its first reference is "1".
        var highest = numbers.Count == 0 ? 0L : numbers.Max();
        // Stopping at long.MaxValue keeps highest + 1 from overflowing into a negative number; the
        // branch is refused as exhausted instead.
        return highest == long.MaxValue
            ? HeldOrderReference.Refused(SequenceIssueVerdict.Exhausted)
            : new HeldOrderReference(SequenceIssueVerdict.Issued, (highest + 1).ToString(CultureInfo.InvariantCulture));
    });

    /// <inheritdoc />
    public HeldOrderOwner Self() => writer.Read(SelfOn);

    /// <inheritdoc />
    public bool TakeOwnership(Guid uid, HeldOrderOwner owner, long fence, long expectedFence) => Change(
        "UPDATE held_order SET owner_ordinal = ?2, owner_epoch = ?3, claim_fence = ?4 WHERE uid = ?1 AND coalesce(claim_fence, 0) = ?5;",
        statement =>
        {
            // coalesce treats a NULL fence as 0. Example: for a row at fence 3, a mover that saw 3
            // and passes fence 4 updates it and gets true; a second mover still expecting 3 now
            // finds 4, changes nothing and gets false.
            SecurityRowStamp.BindUid(statement, 1, uid);
            sqlite3_bind_int(statement, 2, owner.DeviceOrdinal);
            sqlite3_bind_int64(statement, 3, owner.InstallEpoch);
            sqlite3_bind_int64(statement, 4, fence);
            sqlite3_bind_int64(statement, 5, expectedFence);
        }) > 0;

    /// <summary>
    /// Returns the default HeldOrderOwner when the device registry has no self row; Hold and Self
    /// both take this value as the owner.
    /// </summary>
    private static HeldOrderOwner SelfOn(DatastoreConnection connection) =>
        new DeviceRegistry(connection).ReadSelf() is { } self ? new HeldOrderOwner(self.Ordinal, self.InstallEpoch) : default;

    /// <summary>
    /// sqlite3_changes is read inside the same submitted delegate, right after the statement, so it
    /// counts that statement's rows: 1 when its WHERE matched a row and 0 when it matched none.
    /// </summary>
    private int Change(string sql, Action<sqlite3_stmt> bind) => writer.Submit(connection =>
    {
        SecurityRowStamp.Execute(connection, sql, bind);
        return sqlite3_changes(connection.Handle);
    }).GetAwaiter().GetResult();

    private static HeldOrderSummary ReadSummary(sqlite3_stmt statement)
    {
        // Empty or NULL currency columns fall back to the PKR code and places, so such a row still
        // yields Money.
        var currency = Currency.Create(Text(statement, 13) is { Length: > 0 } code ? code : Currency.Pkr.Code,
            sqlite3_column_type(statement, 14) == SQLITE_NULL ? Currency.Pkr.DecimalPlaces : sqlite3_column_int(statement, 14));
        // A NULL held_by_uid reads as Guid.Empty, while claimed_by_uid stays null to mean
        // unclaimed; a NULL claim_fence reads as 0 through sqlite3_column_int64.
        return new HeldOrderSummary(
            Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            Text(statement, 1),
            Text(statement, 2),
            Text(statement, 3),
            sqlite3_column_int(statement, 4),
            Money.FromScaledUnits(sqlite3_column_int64(statement, 5), currency),
            CatalogRead.NullableUid(statement, 6) ?? Guid.Empty,
            SecurityRowStamp.FromMicroseconds(sqlite3_column_int64(statement, 7)),
            CatalogRead.NullableUid(statement, 8),
            sqlite3_column_type(statement, 9) == SQLITE_NULL ? null : (FoodServiceOrderType)sqlite3_column_int(statement, 9),
            new HeldOrderOwner(sqlite3_column_int(statement, 10), sqlite3_column_int64(statement, 11)),
            sqlite3_column_int64(statement, 12));
    }

    /// <summary>
    /// NULL reads as an empty string, so callers never receive null text.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();

    /// <summary>
    /// Both ends are inclusive: Holes(1, 3) gives "?1, ?2, ?3".
    /// </summary>
    private static string Holes(int first, int last) =>
        string.Join(", ", Enumerable.Range(first, last - first + 1).Select(index => FormattableString.Invariant($"?{index}")));
}
