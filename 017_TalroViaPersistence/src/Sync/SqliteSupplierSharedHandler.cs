/*
 * Keeps the supplier directory and its phone numbers in step between devices, treating each
 * supplier uid as one shared entity. Rows builds each supplier's payload from its columns followed
 * by its phone rows. Manifest hashes those payloads, and Read returns the matching ones with their
 * hash and body. Write takes a payload in the same layout, upserts the supplier with this device's
 * stamp, and then replaces that supplier's phones with the ones carried in the body. Manifest and
 * Read both rescan the supplier and phone tables on each call.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Convergence for the supplier directory. A
/// supplier is named by its own uid and is plainly the kind of row two
/// registers edit independently; the lowest content hash holds, so both
/// arrive with the same body.<br/>
///
/// The row carries its phones with it. A supplier without its phone list
/// and a phone list without its supplier each answer a question with
/// half an answer — "who do I call about the order?" and "whose is this
/// number?" — so a delivery that names one arrives with both.
/// </summary>
[EditionFeature(Feature.MultiDeviceSync)]
public sealed class SqliteSupplierSharedHandler : ISharedEntityHandler
{
    /// <summary>
    /// The key column is listed first, so Write reads the uid from position 0 of the decoded values
    /// and Rows reads it from column 0 of the query.
    /// </summary>
    private static readonly SharedTable Supplier = new(
        "supplier",
        "uid",
        ["uid", "code", "name", "name_urdu", "company_name", "contact_person",
         "email", "address", "city", "ntn", "strn", "payment_terms_days",
         "credit_limit_e4", "note", "search_terms", "status", "customer_seller"]);

    /// <summary>
    /// Keyed by supplier_uid rather than uid, so the DELETE in Write removes every phone of one
    /// supplier, while Phones groups rows by column 1.
    /// </summary>
    private static readonly SharedTable Phone = new(
        "supplier_phone",
        "supplier_uid",
        ["uid", "supplier_uid", "number", "canonical", "is_primary"]);

    private readonly DatastoreConnection connection;
    private readonly SecurityRowStamp stamp;

    /// <summary>Builds the handler over an apply path's own connection.</summary>
    public SqliteSupplierSharedHandler(
        DatastoreConnection connection,
        IClock clock,
        Func<Core.Time.TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        // The stamp supplies the device and time values that are bound after the supplier columns
        // on each write.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>The kind this handler reconciles.</summary>
    public SharedEntityKind Kind => SharedEntityKind.Supplier;

    /// <inheritdoc />
    public IReadOnlyList<SharedManifestEntry> Manifest()
    {
        List<SharedManifestEntry> entries = [];
        // Entries follow the uid order of Rows. Each hash covers a supplier and its phones
        // together, so changing a phone alone changes that supplier's hash.
        entries.AddRange(Rows().Select(row => new SharedManifestEntry(
            Kind,
            SharedEntityKey.ForUid(row.Key),
            SharedRowCodec.ContentHash(row.Payload))));

        return entries.AsReadOnly();
    }

    /// <inheritdoc />
    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Composite keys are dropped here rather than refused, since a supplier never has one.
        // Duplicate keys collapse into one entry in the set.
        HashSet<Guid> wanted = keys.Where(key => !key.IsComposite).Select(key => key.Uid).ToHashSet();

        List<SharedRow> rows = [];
        // Every supplier is encoded first and then filtered, so the cost is a full scan of both
        // tables whatever the number of keys. A key with no row yields nothing.
        rows.AddRange(Rows()
            .Where(row => wanted.Contains(row.Key))
            .Select(row => new SharedRow(
                Kind,
                SharedEntityKey.ForUid(row.Key),
                SharedRowCodec.ContentHash(row.Payload),
                row.Payload)));

        return rows.AsReadOnly();
    }

    /// <inheritdoc />
    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
        {
            throw new InvalidOperationException(FormattableString.Invariant($"A {row.Kind} row reached the supplier handler."));
        }

        if (row.Key.IsComposite)
        {
            throw new InvalidOperationException("A supplier is named by its uid, never by a composite key.");
        }

        SharedRowCodec.Reader reader = new(row.Payload);
        // Decoding the supplier columns first leaves the reader positioned at the phone count that
        // follows them.
        IReadOnlyList<object?> values = SharedTableRows.Decode(reader, Supplier.Columns.Count);

        byte[]? uidBytes = values[0] as byte[];
        if (uidBytes is null || uidBytes.Length != 16)
        {
            throw new InvalidOperationException("A supplier payload carries no uid.");
        }

        // The uid is read as big-endian bytes and compared with the envelope key. A mismatch
        // throws before anything is written.
        Guid uid = new(uidBytes, bigEndian: true);
        if (uid != row.Key.Uid)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A supplier payload describes {uid:N} and arrived keyed {row.Key}. A body and its envelope naming two rows is never applied to either."));
        }

        // One timestamp pair is taken per write and used for the supplier upsert.
        Core.Time.DocumentTimestamps timestamps = stamp.Take();

        SharedTableRows.Execute(
            connection,
            SharedTableRows.Upsert(Supplier, [Supplier.KeyColumn]),
            statement =>
            {
                SharedTableRows.Bind(statement, values, 1);
                // The 17 supplier values fill ?1 to ?17 in column order, so the stamp's device and
                // time parameters start at ?18.
                stamp.BindDeviceAndTime(statement, Supplier.Columns.Count + 1, timestamps);
            });

        // Replace the phone list wholesale. The row authority is the
        // supplier row above; its phones follow it, and a body that lost
        // a phone must not leave that phone behind — a delivery would
        // then carry a number its own author removed.
        SharedTableRows.Execute(
            connection,
            $"DELETE FROM {Phone.Name} WHERE {Phone.KeyColumn} = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid));

        // A missing count reads as zero, so a body with no phone section leaves the supplier with
        // no phones after the delete above.
        long phoneCount = reader.ReadNumber() ?? 0;
        for (long index = 0; index < phoneCount; index++)
        {
            // Each phone is inserted as carried, with its five values bound to ?1 to ?5 in the
            // Phone table's column order.
            IReadOnlyList<object?> phone = SharedTableRows.Decode(reader, Phone.Columns.Count);
            SharedTableRows.Execute(
                connection,
                $"INSERT INTO {Phone.Name} ({string.Join(", ", Phone.Columns)}) VALUES (?1, ?2, ?3, ?4, ?5);",
                statement => SharedTableRows.Bind(statement, phone, 1));
        }

        // Null means no refusal: this method either applies the row or throws.
        return null;
    }

    private List<(Guid Key, byte[] Payload)> Rows()
    {
        // Phones are loaded once and grouped up front, so encoding each supplier costs a
        // dictionary lookup rather than a query per row.
        Dictionary<Guid, List<IReadOnlyList<object?>>> phonesBySupplier = Phones();

        return CatalogRead.Many(
            connection,
            $"SELECT {string.Join(", ", Supplier.Columns)} FROM {Supplier.Name} ORDER BY {Supplier.KeyColumn};",
            step: statement =>
            {
                Guid uid = SharedTableRows.ReadUid(statement, 0);
                SharedRowCodec.Writer writer = new();
                SharedTableRows.Encode(statement, Supplier.Columns.Count, writer);

                // A supplier with no phones still gets a count of zero written, which keeps the
                // layout that Write decodes.
                List<IReadOnlyList<object?>> phones = phonesBySupplier.TryGetValue(uid, out List<IReadOnlyList<object?>>? found)
                    ? found
                    : [];

                writer.Write(phones.Count);
                foreach (IReadOnlyList<object?> phone in phones)
                {
                    foreach (object? cell in phone)
                    {
                        // Cells are encoded by the runtime type that Phones produced: null, 64-bit
                        // integer, text, or otherwise a byte-array blob.
                        switch (cell)
                        {
                            case null:
                                writer.WriteNull();
                                break;

                            case long number:
                                writer.Write(number);
                                break;

                            case string text:
                                writer.Write(text);
                                break;

                            default:
                                writer.WriteBlob((byte[])cell);
                                break;
                        }
                    }
                }

                return (uid, writer.ToArray());
            }).ToList();
    }

    private Dictionary<Guid, List<IReadOnlyList<object?>>> Phones()
    {
        Dictionary<Guid, List<IReadOnlyList<object?>>> bySupplier = new();
        // Ordering by supplier and then by phone uid gives each supplier's phones the same order
        // on every device. Identical data therefore yields identical payload bytes and the same
        // content hash.
        CatalogRead.Many(
            connection,
            $"SELECT {string.Join(", ", Phone.Columns)} FROM {Phone.Name} ORDER BY {Phone.KeyColumn}, uid;",
            step: statement =>
            {
                object?[] row = new object?[Phone.Columns.Count];
                for (int index = 0; index < Phone.Columns.Count; index++)
                {
                    // Each cell keeps SQLite's storage class, mapped to null, long, string or byte
                    // array, which is the set the switch in Rows encodes.
                    row[index] = raw.sqlite3_column_type(statement, index) switch
                    {
                        raw.SQLITE_NULL => null,
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(statement, index),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, index).utf8_to_string(),
                        _ => raw.sqlite3_column_blob(statement, index).ToArray(),
                    };
                }

                // Column 1 is supplier_uid. The first phone seen for a supplier creates that
                // supplier's list.
                Guid supplier = SharedTableRows.ReadUid(statement, 1);
                if (!bySupplier.TryGetValue(supplier, out List<IReadOnlyList<object?>>? rows))
                {
                    rows = [];
                    bySupplier[supplier] = rows;
                }

                rows.Add(row);
                return 0;
            });

        return bySupplier;
    }

    /// <summary>The supplier tables this handler carries, for the schema parity test.</summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } = [Supplier, Phone];
}
