/*
 * Stores inventory batches (lots) in SQLite, sending writes through the DatastoreWriter's Submit
 * and reads through its Read. Add inserts a row stamped with the clock's effective time. Update
 * rewrites the editable columns only when some value differs. Once UseReplication has supplied a
 * journal, oplog writer and id generator, a material Update also writes a batch_event snapshot and
 * queues a replication entry inside the same transaction. Reads rebuild Batch through ReadBatch's
 * fixed column positions. Position queries join batch_position to give per-location quantities,
 * earliest expiry first and undated batches last.
 */
using TalroVia.Application;
using TalroVia.Application.Inventory;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The SQLite batch store. <see cref="Add"/> records the lot; <see cref="Update"/> keeps a batch's
/// dates, cost, price and source correctable after the fact (the quantity is the ledger's story and
/// is never touched here); <see cref="FindByNumber"/> is the supplier-carton match that answers
/// "is this the lot already on the system, or a new one".
/// </summary>
public sealed class SqliteBatchStore : IBatchWriter, IBatchStore, IBatchPositionQuery
{
    // Edits that change no column are not edits: the UPDATE matches no row and so earns no
    // business-evidence event, and the caller's transaction commits unchanged.
    private const string UpdateSql = """
        UPDATE batch SET
          manufactured_on = ?4, expires_on = ?5,
          received_cost_e4 = ?6, mrp_e4 = ?7,
          supplier_uid = ?8, receipt_uid = ?9, state = ?10
        WHERE uid = ?1
          AND (manufactured_on IS NOT ?4 OR expires_on IS NOT ?5 OR received_cost_e4 IS NOT ?6 OR mrp_e4 IS NOT ?7
               OR supplier_uid IS NOT ?8 OR receipt_uid IS NOT ?9 OR state IS NOT ?10);
        """;

    /// <summary>
    /// The event row copies the edited columns plus device ordinal, time and operation uid; its
    /// parameters start with the event uid at ?1, so it has its own binder, BindEvent, rather than
    /// reusing Bind.
    /// </summary>
    private const string InsertEventSql = """
        INSERT INTO batch_event (
          uid, batch_uid, manufactured_on, expires_on, received_cost_e4, mrp_e4, supplier_uid, receipt_uid,
          state, device_ordinal, occurred_at_utc, operation_uid)
        VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11, ?12);
        """;

    private readonly DatastoreWriter writer;
    private readonly Currency currency;
    /// <summary>
    /// These three stay null until UseReplication sets them, and Update journals only when all
    /// three are set.
    /// </summary>
    private OperationJournal? journal;
    private OplogWriter? oplog;
    private IIdGenerator? ids;
    private int deviceOrdinal;

    public SqliteBatchStore(DatastoreWriter writer, IClock clock, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        this.writer = writer;
        Clock = clock;
        this.currency = currency;
    }

    internal IClock Clock { get; }

    public void Add(Batch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // The callback returns true and GetAwaiter().GetResult() blocks until the writer has run
        // it, so any SQLite failure is thrown back to the caller here.
        writer.Submit(connection =>
        {
            SecurityRowStamp.Execute(connection, """
                INSERT INTO batch (
                  uid, product_uid, batch_no, manufactured_on, expires_on,
                  received_cost_e4, mrp_e4, supplier_uid, receipt_uid, state, created_at_utc)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11);
                """,
                statement =>
                {
                    Bind(statement, batch);
                    // Bind fills parameters 1 to 10, and created_at_utc takes the remaining slot
                    // 11 as Unix seconds.
                    sqlite3_bind_int64(statement, 11, Clock.Effective.ToUnixTimeSeconds());
                });
            return true;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Turns on per-edit history: from here every material <see cref="Update"/> journals an idempotent
    /// authored batch-edit.
    /// </summary>
    public void UseReplication(OperationJournal operations, OplogWriter oplogWriter, IIdGenerator idGenerator, int ordinal)
    {
        ArgumentNullException.ThrowIfNull(operations);
        ArgumentNullException.ThrowIfNull(oplogWriter);
        ArgumentNullException.ThrowIfNull(idGenerator);
        journal = operations;
        oplog = oplogWriter;
        ids = idGenerator;
        deviceOrdinal = ordinal;
    }

    public void Update(Batch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var at = Clock.Effective;
        // The operation is opened before the transaction and only when replication is fully
        // configured; otherwise it is null and no evidence is written.
        var operation = journal is not null && oplog is not null && ids is not null
            ? journal.Open(deviceOrdinal, TalroVia.Core.Sync.OplogEntityKind.BatchEdit, at)
            : null;
        // Records whether the opened operation was handed to the oplog; if not, it is abandoned
        // after the write so it is not left open.
        var queued = false;
        try
        {
            writer.Submit(connection =>
            {
                // BEGIN IMMEDIATE takes the write lock up front, so the update, the event insert
                // and the queued oplog entry commit or roll back together.
                SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
                try
                {
                    // Bind also fills ?2 and ?3 (product uid and batch number), but UpdateSql
                    // never references them, so Update cannot change a batch's product or number.
                    SecurityRowStamp.Execute(connection, UpdateSql, statement => Bind(statement, batch));
                    // Evidence follows the edit it records; only a material edit earns one. A batch row is
                    // its home device's, so the edit is authored (idempotent), letting any device converge.
                    if (sqlite3_changes(connection.Handle) > 0 && operation is not null && oplog is not null && ids is not null)
                    {
                        // The same event uid is passed to QueueBatchEdit, tying the oplog entry to
                        // the batch_event row written next to it.
                        var eventUid = ids.NewId();
                        SecurityRowStamp.Execute(connection, InsertEventSql, statement =>
                            BindEvent(statement, eventUid, batch, deviceOrdinal, at, operation.Key.Value));
                        StockDocumentReplication.QueueBatchEdit(connection, oplog, ids, operation, eventUid, at, deviceOrdinal);
                        queued = true;
                    }
                    SqliteCall.Execute(connection.Handle, "COMMIT;");
                    return true;
                }
                catch
                {
                    SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                    throw; // nothing evidenced the edit
                }
            }).GetAwaiter().GetResult();
        }
        catch
        {
            // A failed submit still abandons the opened operation before the exception is
            // rethrown.
            Abandon(operation);
            throw;
        }
        // A non-material edit or an unknown uid leaves queued false, so the opened operation is
        // abandoned rather than kept.
        if (!queued)
        {
            Abandon(operation);
        }
    }

    private void Abandon(OpenOperation? operation)
    {
        // Does nothing when replication is off, because operation is then null.
        if (operation is not null && journal is not null)
        {
            journal.Abandon(operation, Clock.Effective);
        }
    }

    private static void BindEvent(sqlite3_stmt statement, Guid eventUid, Batch batch, int ordinal, DateTimeOffset at, Guid operationUid)
    {
        SecurityRowStamp.BindUid(statement, 1, eventUid);
        SecurityRowStamp.BindUid(statement, 2, batch.Uid);
        BindNullableDay(statement, 3, batch.ManufacturedOn);
        BindNullableDay(statement, 4, batch.ExpiresOn);
        BindNullableMoney(statement, 5, batch.ReceivedCost);
        BindNullableMoney(statement, 6, batch.Mrp);
        CatalogRead.BindNullableUid(statement, 7, batch.SupplierUid);
        CatalogRead.BindNullableUid(statement, 8, batch.ReceiptUid);
        sqlite3_bind_int(statement, 9, (int)batch.State);
        sqlite3_bind_int(statement, 10, ordinal);
        // Stored as microseconds derived from milliseconds, so 1,234 ms becomes 1,234,000 and
        // anything finer than a millisecond is dropped.
        sqlite3_bind_int64(statement, 11, at.ToUnixTimeMilliseconds() * 1000L);
        SecurityRowStamp.BindUid(statement, 12, operationUid);
    }

    private static void Bind(sqlite3_stmt statement, Batch batch)
    {
        // Positions follow the INSERT column order. UpdateSql reuses positions 1 and 4 to 10, so
        // this order must stay aligned with both statements.
        SecurityRowStamp.BindUid(statement, 1, batch.Uid);
        SecurityRowStamp.BindUid(statement, 2, batch.ProductUid);
        sqlite3_bind_text(statement, 3, batch.BatchNo);
        BindNullableDay(statement, 4, batch.ManufacturedOn);
        BindNullableDay(statement, 5, batch.ExpiresOn);
        BindNullableMoney(statement, 6, batch.ReceivedCost);
        BindNullableMoney(statement, 7, batch.Mrp);
        CatalogRead.BindNullableUid(statement, 8, batch.SupplierUid);
        CatalogRead.BindNullableUid(statement, 9, batch.ReceiptUid);
        sqlite3_bind_int(statement, 10, (int)batch.State);
    }

    private static void BindNullableDay(sqlite3_stmt statement, int index, DateOnly? day)
    {
        if (day is null)
        {
            sqlite3_bind_null(statement, index);
        }
        else
        {
            // The day is stored as DateOnly.DayNumber, an integer, and NullableDay turns it back
            // with FromDayNumber.
            sqlite3_bind_int(statement, index, day.Value.DayNumber);
        }
    }

    private static void BindNullableMoney(sqlite3_stmt statement, int index, Money? money)
    {
        if (money is null)
        {
            sqlite3_bind_null(statement, index);
        }
        else
        {
            // Money is stored as its ScaledUnits integer, and reading it back applies the store's
            // currency in ReadBatch.
            sqlite3_bind_int64(statement, index, money.Value.ScaledUnits);
        }
    }

    /// <summary>
    /// The query selects Columns so that ReadBatch's fixed indices 0 to 9 line up with the result.
    /// </summary>
    public Batch? Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection, FormattableString.Invariant($"SELECT {Columns} FROM batch WHERE uid = ?1;"), statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadBatch));

    public Batch? FindByNumber(Guid productUid, string batchNo)
    {
        ArgumentNullException.ThrowIfNull(batchNo);
        // The match needs both the product and the exact batch_no text, so the same carton number
        // under another product is a different lot.
        return writer.Read(connection => CatalogRead.One(connection, FormattableString.Invariant($"SELECT {Columns} FROM batch WHERE product_uid = ?1 AND batch_no = ?2;"),
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                sqlite3_bind_text(statement, 2, batchNo);
            }, ReadBatch));
    }

    /// <summary>
    /// Passing 1 for ?2 disables the state filter; otherwise only state 1 rows are listed.
    /// (expires_on IS NULL) sorts dated rows first, so expiries on days 10, none and 5 come back as
    /// 5, 10, none, with batch_no breaking ties.
    /// </summary>
    public IReadOnlyList<Batch> List(BatchQuery query) => writer.Read(
        connection => CatalogRead.Many(connection, FormattableString.Invariant($"""
            SELECT {Columns} FROM batch
            WHERE product_uid = ?1 AND (?2 = 1 OR state = 1)
            ORDER BY (expires_on IS NULL), expires_on, batch_no;
            """), statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, query.ProductUid);
                sqlite3_bind_int(statement, 2, query.IncludeArchived ? 1 : 0);
            }, ReadBatch));

    /// <summary>Every on-hand row of <paramref name="productUid"/> at a store, in FEFO order.</summary>
    public IReadOnlyList<BatchStock> AtLocation(Guid productUid, Guid locationUid, Unit baseUnit)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        // Unlike FefoAt, this keeps negative quantities and batches in every state; only exact
        // zeros are skipped.
        return writer.Read(connection => CatalogRead.Many(connection, """
            SELECT batch.uid, position.qty_e6
            FROM batch_position position
            JOIN batch ON batch.uid = position.batch_uid
            WHERE batch.product_uid = ?1 AND position.location_uid = ?2
              AND position.qty_e6 <> 0
            ORDER BY batch.expires_on IS NULL, batch.expires_on, batch.batch_no;
            """, statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                SecurityRowStamp.BindUid(statement, 2, locationUid);
            }, statement => new BatchStock(Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)), locationUid, Quantity.FromScaledUnits(sqlite3_column_int64(statement, 1), baseUnit))));
    }

    public Quantity At(Guid batchUid, Guid locationUid, Unit baseUnit)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        return writer.Read(connection =>
        {
            var statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT qty_e6 FROM batch_position WHERE batch_uid = ?1 AND location_uid = ?2;");
            try
            {
                SecurityRowStamp.BindUid(statement, 1, batchUid);
                SecurityRowStamp.BindUid(statement, 2, locationUid);
                // A location with no position row for the batch reports zero in the base unit
                // instead of null.
                return SqliteCall.Step(statement, connection.Handle) ? Quantity.FromScaledUnits(sqlite3_column_int64(statement, 0), baseUnit) : Quantity.Zero(baseUnit);
            }
            finally
            {
                // Finalizing in finally releases the statement even if binding or stepping throws.
                sqlite3_finalize(statement);
            }
        });
    }

    /// <summary>
    /// Unlike List and AtLocation, this keeps only state 1 batches with positive stock. Column 10
    /// adds the position quantity after the ten columns ReadBatch consumes.
    /// </summary>
    private const string FefoSql = """
        SELECT b.uid, b.product_uid, b.batch_no, b.manufactured_on, b.expires_on,
               b.received_cost_e4, b.mrp_e4, b.supplier_uid, b.receipt_uid, b.state,
               p.qty_e6
        FROM batch b
        JOIN batch_position p ON p.batch_uid = b.uid
        WHERE b.product_uid = ?1 AND p.location_uid = ?2 AND b.state = 1 AND p.qty_e6 > 0
        ORDER BY (b.expires_on IS NULL), b.expires_on, b.batch_no;
        """;

    /// <summary>
    /// The order here must match the indices ReadBatch reads, 0 for uid through 9 for state.
    /// </summary>
    private const string Columns = "uid, product_uid, batch_no, manufactured_on, expires_on, received_cost_e4, mrp_e4, supplier_uid, receipt_uid, state";

    public IReadOnlyList<BatchChoice> FefoAt(Guid productUid, Guid locationUid, Unit baseUnit, DateOnly businessDay, int? returnDays, int? discountDays)
    {
        ArgumentNullException.ThrowIfNull(baseUnit);
        return writer.Read(connection => CatalogRead.Many(
            connection,
            FefoSql,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, productUid);
                SecurityRowStamp.BindUid(statement, 2, locationUid);
            },
            statement =>
            {
                var batch = ReadBatch(statement);
                // Each batch is classified against the business day using the optional return and
                // discount day windows, so the same batch can be classified differently on
                // different days.
                var status = ExpiryClassification.Classify(batch.ExpiresOn, businessDay, returnDays, discountDays);
                // Index 10 is p.qty_e6, read as scaled units in the caller's base unit.
                return new BatchChoice(batch, Quantity.FromScaledUnits(sqlite3_column_int64(statement, 10), baseUnit), status);
            }));
    }

    /// <summary>
    /// This is an instance method rather than static because the money columns need this store's
    /// currency.
    /// </summary>
    private Batch ReadBatch(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1)),
        sqlite3_column_text(statement, 2).utf8_to_string(),
        NullableDay(statement, 3),
        NullableDay(statement, 4),
        CatalogRead.NullableMoney(statement, 5, currency),
        CatalogRead.NullableMoney(statement, 6, currency),
        CatalogRead.NullableUid(statement, 7),
        CatalogRead.NullableUid(statement, 8),
        (BatchState)sqlite3_column_int(statement, 9));

    /// <summary>
    /// The type check comes first because SQLite reads NULL as 0 through sqlite3_column_int, which
    /// would otherwise come back as DayNumber 0 instead of no date.
    /// </summary>
    private static DateOnly? NullableDay(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? null : DateOnly.FromDayNumber(sqlite3_column_int(statement, index));
}
