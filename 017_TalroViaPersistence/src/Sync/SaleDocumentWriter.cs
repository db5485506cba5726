using System;
using System.Collections.Generic;
using System.Linq;

using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Writes the rows of a <see cref="SaleDocument"/> on the joining device. A dependency miss
/// throws, so the caller's transaction rolls the whole document back and never keeps a partial
/// one.
///
/// Stock lines are not written here but handed back as pending deltas, and a row this device
/// already holds is counted as success rather than treated as a conflict.
/// </summary>
[EditionFeature(Feature.MultiDevice)]
public sealed class SaleDocumentWriter
{
    private readonly DatastoreConnection connection;
    private readonly Dictionary<DocumentTable, bool[]> nullable = new();

    public SaleDocumentWriter(DatastoreConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
    }

    /// <summary>
    /// Writes one row and reports whether it was new.
    ///
    /// This is the same machinery as <see cref="Write"/>, exposed per row for the purchase
    /// document: its register stream and its document stream share
    /// one OplogCursor, and interleaving them row by row, the way the server delivered it, is the
    /// only order that satisfies the references. Reordering by document
    /// would fetch a vendor bill before the serial it claims. The caller supplies the surrounding
    /// transaction.
    /// </summary>
    public bool WriteRow(DocumentRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var table = DocumentTables.Of(row.Table);

        // The table names the columns whose value IS the document's identity. An absent
        // one, or one that is neither text nor blob, is a malformed document and is rejected
        // before anything is written.
        var keyColumns = new[] { table.KeyColumn }.Concat(table.AlsoKeyedBy).ToArray();
        var keys = new DocumentValue[keyColumns.Length];

        for (var at = 0; at < keyColumns.Length; at++)
        {
            // IndexOf locates the key column in the row's fields. A key field that is absent comes
            // back null and fails the pattern check below. It is never bound as NULL, because "=
            // NULL" would match no row and the duplicate would pass the probe.
            var key = row.Fields[row.IndexOf(keyColumns[at])];

            if (key is not { Kind: DocumentValueKind.Text or DocumentValueKind.Blob })
            {
                throw new InvalidOperationException(FormattableString.Invariant(
                    $"A '{table.Name}' row carries no {keyColumns[at]}, so it can be neither identified nor deduplicated (BR1)."));
            }

            // Keys are collected in the same order as keyColumns, so key at is bound to parameter
            // ?(at + 1) in the probe.
            keys[at] = key.Value;
        }

        // As the restore rule has it, a row this device already
        // holds is success, not a conflict. Without asking that first, re-joining over the same
        // data fails against the table's own primary key.
        if (Holds(table.Name, keyColumns, keys))
        {
            // False means "already held" and is counted as a duplicate by Write, not as a failure.
            return false;
        }

        // A lot equals a distinct (product, batch) and lot_id is a local surrogate, so two UIDs for
        // one number are the SAME lot arriving from two devices.
        if (row.Table == DocumentTable.Batch && HoldsLotNumber(row))
        {
            // Checked after the UID probe, so a lot that arrives under a different UID but has the
            // same product and batch number is also skipped rather than inserted a second time.
            return false;
        }

        // A row whose required parent is not on this device is not a duplicate and is not
        // malformed, it is incomplete, and the payload carries the parent's identifier for
        // exactly that.
        foreach (var reference in table.RequiredReferences)
        {
            var value = row.Fields[row.IndexOf(reference.Column)];

            // Only a blob value is checked against the parent. A null or non-blob reference passes
            // through here and is then judged by the NOT NULL check further down.
            if (value != null && value.Value.Kind == DocumentValueKind.Blob
                && !Holds(reference.ParentTable, reference.ParentKeyColumn, value.Value.Bytes.Span))
            {
                throw new DocumentDependencyMissingException(
                    table.Name, reference.Column, reference.ParentTable);
            }
        }

        var columns = new List<string>(table.Columns.Count);
        var values = new List<DocumentValue>(table.Columns.Count);
        // Built from the live schema. A column the schema does not list stays false in the array,
        // so an absent field for it is treated as NOT NULL and rejected.
        var nullability = Nullable(table);

        for (var at = 0; at < table.Columns.Count; at++)
        {
            // Fields are read by column position, so row.Fields must line up one-to-one with
            // table.Columns.
            var value = row.Fields[at];

            if (value == null)
            {
                // A column NOT NULL in the target cannot be satisfied by an
                // absent field. Normalizing it to a default, an amount to zero or a key to an
                // empty blob, would manufacture a confident wrong record, so it fails the stream
                // and the caller aborts. An absent nullable column is left to its default.
                if (!nullability[at])
                {
                    throw new InvalidOperationException(FormattableString.Invariant(
                        $"A '{table.Name}' row does not describe {table.Columns[at]}, which is NOT NULL. An absent field is a malformed document and never a zero (FEAT-DATA-005 §5.1, SYN-SYN-013)."));
                }

                // The column is left out of the INSERT entirely rather than bound to NULL, so the
                // table's DEFAULT applies.
                continue;
            }

            // A soft reference (a plain identifier column, NOT an
            // SQL foreign key) whose parent does not live here yet is NOT a constraint
            // violation, the child may arrive before its parent. The column is stored as NULL
            // instead of blocking the document.
            var soft = table.SoftReferences.FirstOrDefault(candidate =>
                string.Equals(candidate.Column, table.Columns[at], StringComparison.Ordinal));

            if (soft is not null && value.Value.Kind == DocumentValueKind.Blob
                && !Holds(soft.ParentTable, soft.ParentKeyColumn, value.Value.Bytes.Span))
            {
                // The column is written as an explicit NULL, which overrides any default. A column
                // reached here is known to hold a value.
                columns.Add(table.Columns[at]);
                values.Add(DocumentValue.Null);
                continue;
            }

            columns.Add(table.Columns[at]);
            values.Add(value.Value);
        }

        // Placeholders are numbered from ?1 and match the order of columns and values. For
        // example, three columns give "VALUES (?1, ?2, ?3)".
        var sql = FormattableString.Invariant(
            $"INSERT INTO {table.Name} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", Enumerable.Range(1, columns.Count).Select(@and => FormattableString.Invariant($"?{@and}")))});");
        var statement = SqliteCall.PrepareForRead(connection.Handle, sql);

        try
        {
            for (var at = 0; at < values.Count; at++)
            {
                // SQLite parameter indexes start at 1, hence at + 1.
                Bind(statement, at + 1, values[at]);
            }

            // No duplicate branch: the keys were probed just above, and a
            // row already held is success and not a conflict.
            SqliteCall.Step(statement, connection.Handle);
            return true;
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    public SaleDocumentWriteResult Write(SaleDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return Write(document.Rows);
    }

    /// <summary>
    /// The whole stream form: one peer's rows. Used by the sales document, which arrives after the
    /// purchase stream has applied, and by anything else that has the entire set in hand. The
    /// cross-stream interleave needs <see cref="WriteRow"/> instead, since a single
    /// stream call cannot reach back across to the other stream's rows.
    /// </summary>
    public SaleDocumentWriteResult Write(IReadOnlyList<DocumentRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var written = 0;
        var duplicates = 0;
        var pending = new List<StockDeltaOperation>();
        foreach (var row in rows)
        {
            // A stock line adjusts the timeline instead of landing on it, because two devices
            // sell the same stock independently without ever holding each other's row.
            // It is not a duplicate and is not written yet.
            if (row.Table == DocumentTable.StockLedger)
            {
                // Stock lines are returned to the caller to apply later and are counted neither as
                // written nor as duplicates.
                pending.Add(StockDeltaOperation.From(row));
                continue;
            }

            // Rows are written in the order given, so a parent must come before its children in
            // the list. Otherwise the required-reference check throws.
            if (WriteRow(row))
            {
                written++;
            }
            else
            {
                duplicates++;
            }
        }

        return new SaleDocumentWriteResult(written, duplicates, pending);
    }

    /// <summary>
    /// The probe for a sale: whether this device already holds the sale with this UID.
    /// </summary>
    public bool HoldsDocument(Guid saleUid) => HoldsDocument(OplogEntityKind.Sale, saleUid);

    /// <summary>
    /// <paramref name="rootUid"/> is the document's UID. It is bound as a blob, the
    /// way the root table of that kind is keyed.
    /// </summary>
    public bool HoldsDocument(OplogEntityKind kind, Guid rootUid)
        => Holds(DocumentTables.Of(DocumentTables.RootTableFor(kind)), Uid(rootUid));

    /// <summary>
    /// Probes a table by its own key column, bound as 16 bytes.
    /// </summary>
    private bool Holds(SaleDocumentTable table, ReadOnlySpan<byte> key) => Holds(table.Name, table.KeyColumn, key);

    /// <summary>
    /// The column names are closed constants from the seams above, never user input, so they
    /// reach the statement by interpolation.
    /// </summary>
    private bool Holds(string tableName, string keyColumn, ReadOnlySpan<byte> key)
    {
        var query = FormattableString.Invariant($"SELECT 1 FROM {tableName} WHERE {keyColumn} = ?1;");
        var statement = SqliteCall.PrepareForRead(connection.Handle, query);

        try
        {
            // The span is copied to an array because the bind call takes a byte[].
            SQLitePCL.raw.sqlite3_bind_blob(statement, 1, key.ToArray());

            return SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    /// <summary>
    /// Named by the document's own columns, and by nothing else.
    ///
    /// A lot is identified by its product and its batch number; the local surrogate <c>lot_id</c>
    /// differs per device, so it cannot answer whether the lot is already here.
    /// </summary>
    private bool HoldsLotNumber(DocumentRow lot)
    {
        var product = lot.Field("product_uid");
        var batchNo = lot.Field("batch_no");
        // A lot with no product blob, or with an empty or missing batch number, has no natural
        // key. It falls back to the UID probe alone, so it is never matched by number.
        if (product is not { Kind: DocumentValueKind.Blob } || batchNo is not { Kind: DocumentValueKind.Text, Text: not null and not "" })
        {
            return false;
        }

        var statement = SqliteCall.PrepareForRead(
            connection.Handle,
            "SELECT 1 FROM batch WHERE product_uid = ?1 AND batch_no = ?2;");
        try
        {
            SQLitePCL.raw.sqlite3_bind_blob(statement, 1, product.Value.Bytes.ToArray());
            // The text is bound exactly as stored, so matching on batch_no is exact and
            // case-sensitive under SQLite's default collation.
            SQLitePCL.raw.sqlite3_bind_text(statement, 2, batchNo.Value.Text!);

            return SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    private bool Holds(string tableName, string[] keyColumns, DocumentValue[] keys)
    {
        // A join row's primary key is (sale_uid, good_uid), not a uid of its own, so the
        // probe names every key column.
        var predicate = string.Join(" AND ",
            keyColumns.Select((column, at) => FormattableString.Invariant($"{column} = ?{at + 1}")));
        var query = FormattableString.Invariant($"SELECT 1 FROM {tableName} WHERE {predicate};");
        var statement = SqliteCall.PrepareForRead(connection.Handle, query);

        try
        {
            for (var at = 0; at < keys.Length; at++)
            {
                Bind(statement, at + 1, keys[at]);
            }

            return SqliteCall.Step(statement, connection.Handle);
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }
    }

    private bool[] Nullable(SaleDocumentTable table)
    {
        if (nullable.TryGetValue(table.Table, out var cached))
        {
            return cached;
        }

        var result = new bool[table.Columns.Count];
        var query = FormattableString.Invariant(
            $"SELECT name, \"notnull\" FROM pragma_table_info('{table.Name}');");
        var statement = SqliteCall.PrepareForRead(connection.Handle, query);

        try
        {
            while (SqliteCall.Step(statement, connection.Handle))
            {
                var name = SQLitePCL.raw.sqlite3_column_text(statement, 0).utf8_to_string();
                var at = new List<string>(table.Columns).IndexOf(name);

                if (at >= 0)
                {
                    result[at] = SQLitePCL.raw.sqlite3_column_int(statement, 1) == 0;
                }
            }
        }
        finally
        {
            SQLitePCL.raw.sqlite3_finalize(statement);
        }

        nullable[table.Table] = result;

        return result;
    }

    private static void Bind(SQLitePCL.sqlite3_stmt statement, int index, DocumentValue value)
    {
        switch (value.Kind)
        {
            case DocumentValueKind.Null:
                SQLitePCL.raw.sqlite3_bind_null(statement, index);
                break;
            case DocumentValueKind.Number:
                SQLitePCL.raw.sqlite3_bind_int64(statement, index, value.Number);
                break;
            case DocumentValueKind.Text:
                // A Text value whose string is null is stored as an empty string, not as NULL.
                SQLitePCL.raw.sqlite3_bind_text(statement, index, value.Text ?? string.Empty);
                break;
            // Every other kind, Blob included, is bound as bytes.
            default:
                SQLitePCL.raw.sqlite3_bind_blob(statement, index, value.Bytes.ToArray());
                break;
        }
    }

    /// <summary>
    /// A peer row's UID is a 16 byte blob everywhere it is an identity.
    /// </summary>
    private static byte[] Uid(Guid uid)
    {
        var bytes = new byte[16];
        // The 16 bytes are laid out by Uuid7Storage, so they compare equal to UIDs stored
        // elsewhere only if those were written the same way.
        Uuid7Storage.WriteBytes(uid, bytes);

        return bytes;
    }
}
