/*
 * Stores customer-supplier links in party_link through one DatastoreWriter. Lookups by customer
 * and by supplier share One, which returns the lowest-uid matching row. Add builds its insert
 * through InsertRow and writes it with FinalisationTransaction; another caller can use InsertRow
 * to write the same row inside its own transaction. Each row records the acting user and the
 * device and time stamp, but reads return only the link uid and the two party uids.
 */
using TalroVia.Application.Parties;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The links in <c>party_link</c> that join a customer to the supplier they also are (one each way),
/// with who made each link.
/// </summary>
[EditionFeature(Feature.SupplierManagement)]
public sealed class SqlitePartyLinkStore : IPartyLinkStore
{
    /// <summary>
    /// Only these three are read back. The user and stamp columns are written but never selected
    /// here.
    /// </summary>
    private const string Columns = "uid, customer_uid, supplier_uid";

    /// <summary>
    /// Parameters 1 to 4 are the link, customer, supplier and user uids; the stamp fills 5 to 10.
    /// </summary>
    private const string InsertSql = """
        INSERT INTO party_link (uid, customer_uid, supplier_uid, user_uid,
          device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10);
        """;

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqlitePartyLinkStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The customer's link, or null when the customer is linked to no supplier.</summary>
    public PartyLink OfCustomer(Guid customerUid) => One("customer_uid", customerUid)!;

    /// <summary>The supplier's link, or null when the supplier is linked to no customer.</summary>
    public PartyLink OfSupplier(Guid supplierUid) => One("supplier_uid", supplierUid)!;

    /// <inheritdoc />
    public IReadOnlyList<PartyLink> All() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM party_link ORDER BY uid;"), null, ReadRow));

    /// <inheritdoc />
    public void Add(PartyLink link, Guid userUid)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Taken before the delegate is handed to the writer, so the row's stamp is fixed when Add
        // is called.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // The insert goes through the same FinalisationRow that an outside caller would use,
            // so its statement and bindings are defined in one place.
            FinalisationTransaction.Write(connection, InsertRow(link, userUid, stamp, timestamps));
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public void Remove(Guid linkUid) => writer.Submit(connection =>
    {
        // No row-count check follows, so removing a uid that has no link is not reported.
        SecurityRowStamp.Execute(connection, "DELETE FROM party_link WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, linkUid));
        return 0;
    }).GetAwaiter().GetResult();

    /// <summary>The row that records a link, for a caller writing it inside its own transaction.</summary>
    internal static FinalisationRow InsertRow(PartyLink link, Guid userUid, SecurityRowStamp stamp, DocumentTimestamps timestamps)
    {
        ArgumentNullException.ThrowIfNull(link);
        // The stamp and timestamps come from the caller, so the row carries the caller's device
        // ordinal and times.
        ArgumentNullException.ThrowIfNull(stamp);
        return new FinalisationRow(InsertSql, statement =>
        {
            SecurityRowStamp.BindUid(statement, 1, link.Uid);
            SecurityRowStamp.BindUid(statement, 2, link.CustomerUid);
            SecurityRowStamp.BindUid(statement, 3, link.SupplierUid);
            SecurityRowStamp.BindUid(statement, 4, userUid);
            stamp.BindDeviceAndTime(statement, 5, timestamps);
        });
    }

    /// <summary>
    /// The column name is spliced into the SQL text; the two callers pass the fixed names
    /// customer_uid and supplier_uid. ORDER BY uid LIMIT 1 returns the lowest uid if more than one
    /// row matches.
    /// </summary>
    private PartyLink? One(string column, Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM party_link WHERE {column} = ?1 ORDER BY uid LIMIT 1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid),
        ReadRow));

    /// <summary>
    /// Reads the three uid blobs in Columns order.
    /// </summary>
    private static PartyLink ReadRow(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 2)));
}
