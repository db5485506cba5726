/*
 * Exports the expense_category and financial_account tables as encoded rows for LAN sync, and
 * applies incoming rows to them. Rows() reads both tables into payloads that start with a root
 * number (1 for a category, 2 for an account) followed by the column values. Manifest and Read
 * hash and filter those payloads. Write decodes a payload, checks that its uid matches the
 * envelope key and defers any category whose parent is absent. It then upserts the row inside a
 * savepoint with a device and time stamp appended, and turns a unique or primary-key failure into
 * a refusal that names the local row holding the clashing code or name.
 */
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Carries the expense-category tree and the financial accounts across the LAN. Carrying both in
/// one handler means they move together.
/// </summary>
/// <remarks>
/// An account is named by its <c>uid</c> and nothing else.
/// </remarks>
[EditionFeature(TalroVia.Core.Editions.Feature.LanSync)]
public sealed class SqliteMoneyDirectorySharedHandler : ISharedEntityHandler
{
    /// <summary>The first payload element of a carried category, before its column list.</summary>
    private const int RootCategory = 1;

    /// <summary>
    /// The first payload element of a carried account; Write uses it to pick the Account column
    /// list.
    /// </summary>
    private const int RootAccount = 2;

    /// <summary>
    /// SQLite extended result codes for a UNIQUE and a PRIMARY KEY constraint failure; only these
    /// two become a DirectoryClash refusal, and every other error propagates.
    /// </summary>
    private const int ConstraintUnique = 2067;

    private const int ConstraintPrimaryKey = 1555;

    // Positional: ordinals into the carried column lists below.
    private const int ParentColumn = 3;
    /// <summary>
    /// In the category list, code sits at ordinal 1; in the account list, name is 2, branch_uid is
    /// 6 and system_key is 9. Reordering a column list without updating these breaks the parent
    /// check and the clash lookup.
    /// </summary>
    private const int CategoryCodeColumn = 1;
    private const int AccountNameColumn = 2;
    private const int AccountBranchColumn = 6;
    private const int AccountKeyColumn = 9;

    private readonly DatastoreConnection connection;
    /// <summary>
    /// One stamp source per handler, built from the clock, the time confidence and the device
    /// ordinal.
    /// </summary>
    private readonly SecurityRowStamp stamp;

    public SqliteMoneyDirectorySharedHandler(
        DatastoreConnection connection, IClock clock, Func<TalroVia.Core.Time.TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <summary>
    /// Columns are selected, encoded and bound in this order, so each list fixes its payload layout
    /// and the ordinals above.
    /// </summary>
    private static readonly SharedTable Category = new(
        "expense_category", "uid", ["uid", "code", "name", "parent_uid", "is_archived"]);

    // settle_mode is carried deliberately, so a receiving terminal knows how tender settles into
    // the account.
    private static readonly SharedTable Account = new(
        "financial_account", "uid",
        ["uid", "account_code", "name", "kind", "account_number", "bank_name", "branch_uid", "status",
         "settles_into_uid", "system_key", "card_fee_hundredths", "settle_after_days", "settle_mode"]);

    /// <summary>Category first, so a category whose parent has not yet arrived is deferred.</summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } = [Category, Account];

    public SharedEntityKind Kind => SharedEntityKind.MoneyDirectory;

    /// <summary>
    /// One entry per row of both tables. The hash covers the whole payload, so a change in any
    /// carried column changes the entry.
    /// </summary>
    public IReadOnlyList<SharedManifestEntry> Manifest() =>
        Rows().Select(row => new SharedManifestEntry(Kind, SharedEntityKey.ForUid(row.Uid),
            SharedRowCodec.ContentHash(row.Payload))).ToList();

    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Composite keys are dropped because no row here has one. The set also collapses duplicate
        // keys, and uids with no local row simply yield nothing.
        var wanted = keys.Where(key => !key.IsComposite).Select(key => key.Uid).ToHashSet();
        // Encodes every row of both tables and filters afterwards, so the cost grows with the
        // whole directory rather than with the number of keys asked for.
        return Rows()
            .Where(row => wanted.Contains(row.Uid))
            .Select(row => new SharedRow(Kind, SharedEntityKey.ForUid(row.Uid),
                SharedRowCodec.ContentHash(row.Payload), row.Payload))
            .ToList();
    }

    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
            throw new InvalidOperationException(FormattableString.Invariant($"A {row.Kind} row reached the money directory handler."));
        if (row.Key.IsComposite)
            throw new InvalidOperationException("A category or an account is named by its uid, never by a composite key.");

        var reader = new SharedRowCodec.Reader(row.Payload);
        var root = reader.ReadNumber();
        if (root is null)
            throw new InvalidOperationException("A money directory payload declares no root.");

        SharedTable table;
        if (root.Value == RootCategory) table = Category;
        else if (root.Value == RootAccount) table = Account;
        else
            throw new InvalidOperationException(FormattableString.Invariant($"A money directory payload declares root {root.Value}, which this build does not carry."));

        // Decode reads exactly as many values as the chosen table has columns, and values[0] must
        // be the 16-byte uid.
        var values = SharedTableRows.Decode(reader, table.Columns.Count);
        if (values[0] is not byte[] uidBytes || uidBytes.Length != 16)
            throw new InvalidOperationException("A money directory payload carries no uid in its first column.");

        // Uids travel as 16-byte blobs in big-endian byte order.
        var uid = new Guid(uidBytes, bigEndian: true);
        if (uid != row.Key.Uid)
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A {table.Name} payload describes {uid:N} and arrived keyed {row.Key}. A body and its envelope naming two rows is never applied to either."));

        // A category whose parent has not arrived is not a malformed row. The receiver asks for the
        // ancestor and retries this row on a later round rather than discarding it. Accounts carry
        // no such link.
        if (root.Value == RootCategory && values[ParentColumn] is byte[] parentBytes
            && parentBytes.Length == 16)
        {
            var parent = new Guid(parentBytes, bigEndian: true);
            // A category naming itself as parent needs no lookup. Otherwise a zero count means the
            // parent is not stored locally yet, so the row is refused with ParentMissing and
            // nothing is written.
            if (parent != uid
                && CatalogRead.Count(connection, "SELECT count(*) FROM expense_category WHERE uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, parent)) == 0)
            {
                return new SharedRefusal(Kind, uid, parent, values[CategoryCodeColumn] as string ?? string.Empty,
                    SharedRefusalReason.ParentMissing);
            }
        }

        // The device and time values are drawn once per applied row, before any SQL runs.
        var stamps = stamp.Take();
        // A named savepoint lets a failed upsert undo just this row without ending any transaction
        // already open on the connection.
        SqliteCall.Execute(connection.Handle, "SAVEPOINT shared_apply_row;");
        try
        {
            // Upsert keyed on uid. Values bind from parameter 1 in column order, and the stamp
            // binds right after the last carried column, for example from 14 onward for an
            // account's 13 columns.
            SharedTableRows.Execute(connection, SharedTableRows.Upsert(table, [table.KeyColumn]), statement =>
            {
                SharedTableRows.Bind(statement, values, 1);
                stamp.BindDeviceAndTime(statement, table.Columns.Count + 1, stamps);
            });
            SqliteCall.Execute(connection.Handle, "RELEASE shared_apply_row;");
            return null;
        }
        catch (SqliteOperationException exception) when (exception.ExtendedResultCode is ConstraintUnique or ConstraintPrimaryKey)
        {
            // Rolling back first means the clash lookup reads the local rows as they were before
            // this attempt.
            RollBackSavepoint();
            return ClashOf(root.Value, uid, values);
        }
        catch
        {
            // Any other failure still unwinds the savepoint before the exception is rethrown.
            RollBackSavepoint();
            throw;
        }
    }

    private void RollBackSavepoint()
    {
        // ROLLBACK TO leaves the savepoint open, so RELEASE is what actually restores the
        // transaction to the connection. Skipping it strands every later apply inside this one.
        SqliteCall.Execute(connection.Handle, "ROLLBACK TO shared_apply_row;");
        SqliteCall.Execute(connection.Handle, "RELEASE shared_apply_row;");
    }

    /// <summary>
    /// The local uid whose row the incoming one was refused against. A category reports its code;
    /// an account reports its name.
    /// </summary>
    private SharedRefusal ClashOf(long root, Guid uid, IReadOnlyList<object?> values)
    {
        // A category clash is looked up by code among rows with a different uid.
        if (root == RootCategory)
        {
            var code = values[CategoryCodeColumn] as string ?? string.Empty;
            var holder = CatalogRead.Many(connection,
                "SELECT uid FROM expense_category WHERE code = ?1 AND uid <> ?2 LIMIT 1;",
                statement =>
                {
                    raw.sqlite3_bind_text(statement, 1, code);
                    SecurityRowStamp.BindUid(statement, 2, uid);
                },
                statement => SharedTableRows.ReadUid(statement, 0));
            // Guid.Empty is returned when no other row holds that code.
            return new SharedRefusal(Kind, uid, holder.Count > 0 ? holder[0] : Guid.Empty, code,
                SharedRefusalReason.DirectoryClash);
        }

        // Missing values fall back to an empty string or an empty blob, so the lookup always binds
        // all four parameters.
        var name = values[AccountNameColumn] as string ?? string.Empty;
        var systemKey = values[AccountKeyColumn] as string ?? string.Empty;
        var branch = values[AccountBranchColumn] as byte[] ?? [];
        // An account clashes with another in the same branch that shares a non-empty system_key or
        // a name compared case-insensitively. The first match is reported, or Guid.Empty if there
        // is none.
        var collidesBy = CatalogRead.Many(connection,
            """
            SELECT uid FROM financial_account
            WHERE uid <> ?1 AND branch_uid = ?2 AND ((system_key <> '' AND system_key = ?3) OR name = ?4 COLLATE NOCASE)
            LIMIT 1;
            """,
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, uid);
                raw.sqlite3_bind_blob(statement, 2, branch);
                raw.sqlite3_bind_text(statement, 3, systemKey);
                raw.sqlite3_bind_text(statement, 4, name);
            },
            statement => SharedTableRows.ReadUid(statement, 0));
        return new SharedRefusal(Kind, uid, collidesBy.Count > 0 ? collidesBy[0] : Guid.Empty, name,
            SharedRefusalReason.DirectoryClash);
    }

    private List<(Guid Uid, byte[] Payload)> Rows()
    {
        // Ordering by (parent_uid IS NOT NULL) puts root categories first, since false sorts as 0.
        // A deeper child can still precede its parent when its uid sorts lower, which Write
        // handles with ParentMissing.
        var result = CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {string.Join(", ", Category.Columns)} FROM expense_category ORDER BY (parent_uid IS NOT NULL), uid;"),
            null,
            statement =>
            {
                var writer = new SharedRowCodec.Writer();
                writer.Write(RootCategory);
                SharedTableRows.Encode(statement, Category.Columns.Count, writer);
                return (SharedTableRows.ReadUid(statement, 0), writer.ToArray());
            }).ToList();

        // Accounts follow all categories, and each payload is prefixed with RootAccount so Write
        // selects the account columns.
        result.AddRange(CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {string.Join(", ", Account.Columns)} FROM financial_account ORDER BY uid;"),
            null,
            statement =>
            {
                var writer = new SharedRowCodec.Writer();
                writer.Write(RootAccount);
                SharedTableRows.Encode(statement, Account.Columns.Count, writer);
                return (SharedTableRows.ReadUid(statement, 0), writer.ToArray());
            }));
        return result;
    }
}
