using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Customers;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;

using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Shares customer groups and customers between devices.
///
/// Each customer's phones and addresses ride inside the customer's own payload, and groups are
/// enumerated before customers so a group is offered no later than a customer that names it.
///
/// Every column is carried, <c>search_terms</c> included.
/// </summary>
[EditionFeature(Feature.MultiDevice)]
public sealed class SqliteCustomerSharedHandler : ISharedEntityHandler
{
    /// <summary>
    /// Payload roots are written as the first number of every body, and Write dispatches on them,
    /// so these values must stay the same on every device that shares rows.
    /// </summary>
    private const int RootGroup = 1;
    private const int RootCustomer = 2;

    private static readonly SharedTable Group = new("customer_group", "uid", new[]
    {
        "uid", "name", "name_urdu", "default_price_list_uid", "is_archived",
        "tax_group_uid", "discount_pct_e4", "colour", "credit_limit_e4",
    });

    private static readonly SharedTable Customer = new("customer", "uid", new[]
    {
        "uid", "code", "name", "name_urdu", "email", "cnic", "ntn", "group_uid", "price_list_uid",
        "note", "search_terms", "is_credit_blocked", "is_walk_in", "status",
        "credit_limit_e4", "credit_period_days", "credit_breach_policy", "tax_group_uid",
    });

    /// <summary>
    /// Child tables are keyed by customer_uid rather than uid, because a customer's children are
    /// deleted and rewritten together under that column.
    /// </summary>
    private static readonly SharedTable Phone = new("customer_phone", "customer_uid", new[]
    {
        "uid", "customer_uid", "typed", "canonical", "is_primary",
    });

    private static readonly SharedTable Address = new("customer_address", "customer_uid", new[]
    {
        "uid", "customer_uid", "line", "area", "city", "landmark", "is_delivery",
    });

    private readonly DatastoreConnection connection;
    private readonly SecurityRowStamp stamp;

    public SqliteCustomerSharedHandler(
        DatastoreConnection connection, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        this.stamp = new(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public SharedEntityKind Kind => SharedEntityKind.Customer;

    /// <summary>
    /// Every table this handler's payload carries.
    ///
    /// Exposed so a verifier reads the same definitions the handler acts on instead of restating them
    /// beside it.
    /// </summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } = new[] { Group, Customer, Phone, Address };

    /// <summary>
    /// Each entry's hash is taken over the same payload Read returns, so two devices holding equal
    /// content list equal hashes.
    /// </summary>
    public IReadOnlyList<SharedManifestEntry> Manifest() =>
        Rows().Select(row => new SharedManifestEntry(Kind, SharedEntityKey.ForUid(row.Uid),
            SharedRowCodec.ContentHash(row.Payload))).ToList();

    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Composite keys are dropped because every row here is named by a uid alone. Duplicate
        // keys collapse in the set, and a uid with no row simply yields nothing.
        var wanted = keys.Where(key => !key.IsComposite).Select(key => key.Uid).ToHashSet();
        return Rows().Where(row => wanted.Contains(row.Uid))
            .Select(row => new SharedRow(Kind, SharedEntityKey.ForUid(row.Uid),
                SharedRowCodec.ContentHash(row.Payload), row.Payload))
            .ToList();
    }

    /// <inheritdoc />
    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A {row.Kind} row reached the customer handler."));
        }

        if (row.Key.IsComposite)
        {
            throw new InvalidOperationException(
                "A customer is named by its uid, never by a composite key.");
        }

        var reader = new SharedRowCodec.Reader(row.Payload);
        // A payload with no root is a body in a different shape, not an empty payload — treating it as one
        // is how an unreadable row becomes a row that says it applied.
        if (reader.ReadNumber() is not { } root)
        {
            throw new InvalidOperationException(
                "A customer payload declares no root.");
        }

        var table = root switch
        {
            RootGroup => Group,
            RootCustomer => Customer,
            _ => throw new InvalidOperationException(FormattableString.Invariant(
                $"A customer payload declares root {root}, which this build does not carry.")),
        };
        // The columns decode in the order the table declares them, so values[0] is always uid,
        // since uid is first in both the group and customer lists.
        var values = SharedTableRows.Decode(reader, table.Columns.Count);

        // The uid rides inside the payload as well as in the envelope. The writer checks the two agree by
        // reading the body where it knows the column order.
        if (values[0] is not byte[] { Length: 16 } bytes)
        {
            throw new InvalidOperationException("A customer payload carries no uid in its first column.");
        }

        // The uid is read big-endian because the check below compares it with the envelope's Guid,
        // and both must name the same row.
        var uid = new Guid(bytes, bigEndian: true);
        if (uid != row.Key.Uid)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A {table.Name} payload describes {uid:N} and arrived keyed {row.Key}. A body and its envelope naming two rows is never applied to either."));
        }

        // Minted once and shared by the parent row and its children.
        var timestamps = stamp.Take();

        // The upsert conflicts on the key column, so a row already present is updated in place
        // rather than duplicated.
        SharedTableRows.Execute(connection, SharedTableRows.Upsert(table, new[] { table.KeyColumn }),
            statement =>
            {
                SharedTableRows.Bind(statement, values);
                // Device and time columns bind right after the table's own columns, so they start
                // at Columns.Count + 1.
                stamp.BindDeviceAndTime(statement, table.Columns.Count + 1, timestamps);
            });

        // Group rows carry no children, so their payload ends here.
        if (root != RootCustomer)
        {
            return null;
        }

        // The customer's phones and addresses are replaced whole.
        foreach (var child in new[] { Phone, Address })
        {
            // Deleting before inserting means a child the sender no longer holds vanishes here
            // too, and an empty run leaves the customer with no phones or addresses.
            SharedTableRows.Execute(connection, FormattableString.Invariant(
                $"DELETE FROM {child.Name} WHERE customer_uid = ?1;"),
                statement => SecurityRowStamp.BindUid(statement, 1, uid));
        }

        // Phones are read before addresses because Rows appends them in that order, and the reader
        // is positional.
        WriteChildren(Phone, reader, timestamps, uid);
        WriteChildren(Address, reader, timestamps, uid);
        return null;
    }

    private void WriteChildren(SharedTable child, SharedRowCodec.Reader reader, DocumentTimestamps timestamps, Guid customerUid)
    {
        // A missing count is read as zero, so the customer ends with no rows of that child.
        var count = reader.ReadNumber().GetValueOrDefault();
        for (var index = 0L; index < count; index++)
        {
            var values = SharedTableRows.Decode(reader, child.Columns.Count);
            var columns = string.Join(", ", child.Columns);
            // The 6 extra placeholders cover the six device and time columns named in the insert.
            // For a phone, that is 5 + 6 = 11 placeholders.
            var holes = string.Join(", ",
                Enumerable.Range(1, child.Columns.Count + 6)
                    .Select(i => FormattableString.Invariant($"?{i}")));
            SharedTableRows.Execute(connection, FormattableString.Invariant(
                $"INSERT INTO {child.Name} ({columns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence) VALUES ({holes});"),
                statement =>
                {
                    SharedTableRows.Bind(statement, values);
                    // The child's customer_uid is rebound to the customer's own uid, whatever the payload carried.
                    SecurityRowStamp.BindUid(statement, 2, customerUid);
                    stamp.BindDeviceAndTime(statement, child.Columns.Count + 1, timestamps);
                });
        }
    }

    /// <summary>
    /// One entry per group and per customer, keyed by the row's own uid.
    ///
    /// Groups come before customers, each ordered by uid, so an enumeration is reproducible and a group is
    /// manifested no later than a customer that names it.
    /// </summary>
    private List<(Guid Uid, byte[] Payload)> Rows()
    {
        var entries = new List<(Guid, byte[])>();

        var group = CatalogRead.Many(connection, FormattableString.Invariant(
            $"SELECT {string.Join(", ", Group.Columns)} FROM customer_group ORDER BY uid;"),
            null, statement =>
            {
                var writer = new SharedRowCodec.Writer();
                writer.Write(RootGroup);
                SharedTableRows.Encode(statement, Group.Columns.Count, writer);
                return (SharedTableRows.ReadUid(statement, 0), writer.ToArray());
            });
        entries.AddRange(group);

        // Children are loaded once up front and looked up per customer, rather than queried for
        // each customer row.
        var phones = Children(Phone);
        var addresses = Children(Address);
        var customers = CatalogRead.Many(connection, FormattableString.Invariant(
            $"SELECT {string.Join(", ", Customer.Columns)} FROM customer ORDER BY uid;"),
            null, statement =>
            {
                var uid = SharedTableRows.ReadUid(statement, 0);
                var writer = new SharedRowCodec.Writer();
                writer.Write(RootCustomer);
                SharedTableRows.Encode(statement, Customer.Columns.Count, writer);

                // Children ride the customer's payload rather than their own keys, because their invariants
                // span rows: writing one in isolation could leave a customer with two primaries or none.
                Append(writer, phones, uid);
                Append(writer, addresses, uid);
                return (uid, writer.ToArray());
            });
        entries.AddRange(customers);

        return entries;
    }

    /// <summary>
    /// Writes every child row of the given customer as a counted run.
    /// </summary>
    private static void Append(
        SharedRowCodec.Writer writer, Dictionary<Guid, List<IReadOnlyList<object?>>> children, Guid customerUid)
    {
        // A customer without children still writes a count of 0, so the reader always finds a
        // count where it expects one.
        var rows = children.TryGetValue(customerUid, out var found) ? found : new();
        writer.Write(rows.Count);
        foreach (var row in rows)
        {
            foreach (var value in row)
            {
                switch (value)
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
                        // Any other value is a blob, because Children only produces null, long,
                        // string or byte[].
                        writer.WriteBlob((byte[])value);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Reads every row of a child table, grouped by its customer.
    ///
    /// Rows are ordered by every column but their own uid, so a customer's children encode the same way
    /// on every device that holds the same content.
    /// </summary>
    private Dictionary<Guid, List<IReadOnlyList<object?>>> Children(SharedTable child)
    {
        var byCustomer = new Dictionary<Guid, List<IReadOnlyList<object?>>>();
        // Ordering by every column except uid means two devices holding the same phones under
        // different uids still encode them identically.
        var everything = string.Join(", ", child.Columns.Where(column => column != "uid"));
        CatalogRead.Many(connection, FormattableString.Invariant(
            $"SELECT {string.Join(", ", child.Columns)} FROM {child.Name} ORDER BY {everything};"),
            null, statement =>
            {
                var values = new object?[child.Columns.Count];
                for (var column = 0; column < child.Columns.Count; column++)
                {
                    values[column] = raw.sqlite3_column_type(statement, column) switch
                    {
                        raw.SQLITE_NULL => null,
                        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(statement, column),
                        raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, column).utf8_to_string(),
                        _ => raw.sqlite3_column_blob(statement, column).ToArray(),
                    };
                }

                // Column 1 is customer_uid in both child tables, and that is what groups the rows
                // by owner.
                var owner = SharedTableRows.ReadUid(statement, 1);
                if (!byCustomer.TryGetValue(owner, out var rows))
                {
                    rows = new();
                    byCustomer[owner] = rows;
                }
                rows.Add(values);
                // The rows are gathered into byCustomer, and the value returned from each row is
                // discarded.
                return 0;
            });
        return byCustomer;
    }
}
