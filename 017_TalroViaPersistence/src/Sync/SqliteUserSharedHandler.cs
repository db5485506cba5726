using System;
using System.Collections.Generic;
using System.Linq;
using SQLitePCL;
using TalroVia.Application.Security;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using static TalroVia.Application.Sync.SharedRowCodec;

namespace TalroVia.Persistence.Sync
{
    /// <summary>
    /// The shared-entity handler for users, roles and their memberships.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A user is installation-wide, so two devices’ copies are reconciled here rather
    /// than at either of them. A membership of a role that <see cref="ShippedRoles.IsRetired"/>
    /// names moves to the survivor, and the user is made an administrator.
    /// </para>
    /// <para>
    /// <b>Two usernames for one uid.</b> A row arriving under a username this database
    /// already holds for a <i>different</i> uid is refused outright and named, rather than
    /// copied and silently doubling one name; see <see cref="SharedRefusalReason.ContentMismatch"/>.
    /// </para>
    /// <para>
    /// <b>Older shapes, read into one comparable shape.</b> A user row arriving in an older
    /// shape is lifted to the current one by appending what the old shape implies, so a row
    /// is written in the same shape whichever binary the sending device runs.
    /// </para>
    /// </remarks>
    [EditionFeature(Feature.MultiDevice)]
    public sealed class SqliteUserSharedHandler : ISharedEntityHandler
    {
        /// <summary>The role’s implicit payload root, since a role has no child.</summary>
        private const int RootRole = 1;
        /// <summary>The root of a payload in the oldest user shape, without app access and job title.</summary>
        private const int RootUserBefore0427 = 2;
        /// <summary>The root of a payload without the salesperson flag and commission rate.</summary>
        private const int RootUserBefore0491 = 3;
        /// <summary>The root of a payload without the flat commission.</summary>
        private const int RootUserBefore0504 = 4;
        /// <summary>The root of a payload carrying every user column.</summary>
        private const int RootUser = 5;

        /// <summary>The role columns, in one shape.</summary>
        private static readonly SharedTable Role = new SharedTable("role", "uid", new[]
        {
            "uid", "name", "display_name", "description", "colour", "is_system", "is_archived",
        });

        /// <summary>The values the current shape carries, in column order.</summary>
        private static readonly SharedTable User = new SharedTable("app_user", "uid", new[]
        {
            "uid", "username", "display_username", "full_name", "display_name", "employee_code",
            "phone", "email", "language_tag", "notes", "is_administrator", "status", "branch_uid",
            "starts_on", "ends_on", "pin_default", "has_app_access",
            "job_title", "is_salesperson", "commission_rate_bp", "commission_flat_e4",
        });

        /// <summary>The user columns before the flat commission.</summary>
        private static readonly SharedTable UserBefore0504 = User with
        {
            Columns = User.Columns.Take(User.Columns.Count - 1).ToArray(),
        };

        /// <summary>The user columns before the salesperson flag and commission rate.</summary>
        private static readonly SharedTable UserBefore0491 = User with
        {
            Columns = User.Columns.Take(User.Columns.Count - 3).ToArray(),
        };

        /// <summary>The user columns before app access and job title.</summary>
        private static readonly SharedTable UserBefore0427 = User with
        {
            Columns = User.Columns.Take(User.Columns.Count - 5).ToArray(),
        };

        /// <summary>The permission rows one role carries, in grant order.</summary>
        private static readonly SharedTable Permission = new SharedTable("role_permission",
            "role_uid", new[] { "role_uid", "permission", "threshold_e4" });

        /// <summary>The memberships one user carries.</summary>
        private static readonly SharedTable Membership = new SharedTable("user_role",
            "user_uid", new[] { "user_uid", "role_uid" });

        /// <summary>The username-reservation rows one user recorded as first holder.</summary>
        private static readonly SharedTable Reservation = new SharedTable("username_reservation",
            "first_user_uid", new[] { "username", "first_user_uid" });

        /// <summary>roles then users in the order that satisfies their relations.</summary>
        public static IReadOnlyList<SharedTable> CarriedTables { get; } = new[]
        {
            Role, User, Permission, Membership, Reservation,
        };

        private readonly DatastoreConnection connection;

        /// <summary>The security row stamping; see <see cref="SecurityRowStamp"/>.</summary>
        private readonly SecurityRowStamp stamp;

        /// <summary>Initialises the handler against its <paramref name="connection"/>.</summary>
        /// <param name="connection">A migrated connection.</param>
        /// <param name="clock">The machine’s two-clock store.</param>
        /// <param name="confidence">Whether the clock has been corrected this session.</param>
        /// <param name="deviceOrdinal">This device’s ordinal.</param>
        public SqliteUserSharedHandler(DatastoreConnection connection, IClock clock, Func<TimeConfidence> confidence,
            int deviceOrdinal)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(clock);
            ArgumentNullException.ThrowIfNull(confidence);
            this.connection = connection;
            stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
        }

        /// <inheritdoc />
        public SharedEntityKind Kind => SharedEntityKind.User;

        /// <inheritdoc />
        public IReadOnlyList<SharedManifestEntry> Manifest() =>
            Rows().Select(row => new SharedManifestEntry(Kind, SharedEntityKey.ForUid(row.Uid),
                ContentHash(row.Payload))).ToList();

        /// <inheritdoc />
        public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
        {
            ArgumentNullException.ThrowIfNull(keys);
            // Composite keys name nothing here and are dropped. Uids not held on this database are
            // simply not returned.
            HashSet<Guid> wanted = keys.Where(key => !key.IsComposite).Select(key => key.Uid).ToHashSet();
            return Rows().Where(row => wanted.Contains(row.Uid))
                .Select(row => new SharedRow(Kind, SharedEntityKey.ForUid(row.Uid),
                    ContentHash(row.Payload), row.Payload)).ToList();
        }

        /// <inheritdoc />
        public SharedRefusal Write(SharedRow row)
        {
            ArgumentNullException.ThrowIfNull(row);
            // A row of another kind, or one keyed compositely, means it was routed wrongly.
            // Throwing stops it before anything is written.
            if (row.Kind != Kind) throw new InvalidOperationException($@"A {row.Kind} row reached the user handler.");
            if (row.Key.IsComposite) throw new InvalidOperationException(
                "A user or role is named by its uid, never by a composite key.");

            Reader reader = new Reader(row.Payload);
            long root = reader.ReadNumber() ?? throw new InvalidOperationException(
                "A user payload declares no root.");
            SharedTable table = root switch
            {
                RootRole => Role,
                RootUser => User,
                RootUserBefore0504 => UserBefore0504,
                RootUserBefore0491 => UserBefore0491,
                RootUserBefore0427 => UserBefore0427,
                _ => throw new InvalidOperationException($@"A user payload declares root {root}, which this build does not carry."),
            };
            // Decode with the column count of the shape the root declares, before any lifting. The
            // reader must stop exactly at the end of the parent row so the child counts that
            // follow are read from the right place.
            IReadOnlyList<object?> values = SharedTableRows.Decode(reader, table.Columns.Count);

            // Lift an old shape to the carried one: app access granted, no job title, not a
            // salesperson, and no commission.
            if (root == RootUserBefore0427) { values = [.. values, 1L, string.Empty]; root = RootUserBefore0491; }
            // The three lifts fall through on purpose, so an oldest-shape row passes every later
            // step. Oldest shape: 16 decoded values, plus access and job title makes 18, plus
            // salesperson flag and rate makes 20, plus flat commission makes 21, the column count
            // of User. Reordering or chaining them with else breaks this.
            if (root == RootUserBefore0491) { values = [.. values, 0L, null]; table = UserBefore0504; root = RootUserBefore0504; }
            if (root == RootUserBefore0504) { values = [.. values, null]; table = User; root = RootUser; }

            // The uid travels as a 16-byte big-endian blob in the first column, the same byte
            // order Holds binds with. Any other length or type is refused rather than guessed at.
            Guid uid = values[0] is byte[] bytes && bytes.Length == 16 ? new Guid(bytes, bigEndian: true)
                : throw new InvalidOperationException("A user payload carries no uid in its first column.");
            if (uid != row.Key.Uid) throw new InvalidOperationException(
                $@"A {table.Name} payload describes {uid:N} and arrived keyed {row.Key}. A body and its envelope naming two rows is never applied to either.");

            // A user row under a foreign username is refused, whatever the version; see the
            // class remarks. Roles have no username to clash on.
            if (root == RootUser) { SharedRefusal? clash = Clash(uid, values); if (clash is not null) return clash; }

            // One stamp is taken per incoming row, and the parent and every child written from it
            // share the same device and time.
            DocumentTimestamps timestamps = stamp.Take();
            SharedTableRows.Execute(connection, SharedTableRows.Upsert(table, table.KeyColumn), statement =>
            {
                SharedTableRows.Bind(statement, values);
                // Stamp parameters follow the value columns. For a user's 21 columns the stamp
                // binds from ?22 onward.
                stamp.BindDeviceAndTime(statement, table.Columns.Count + 1, timestamps);
            });

            if (root == RootRole)
            {
                // Permission rows carry no device or clock stamp, unlike memberships, so their
                // insert binds only the value columns.
                Replace(Permission, "role_uid", uid, reader, timestamps, stamped: false);
                // A retired role arrives archived.
                if (ShippedRoles.IsRetired(uid)) Execute(
                    "UPDATE role SET is_archived = 1 WHERE uid = ?1;", uid);
            }
            else
            {
                // Children are read in the order Rows writes them: memberships first, then
                // reservations. Swapping these calls would decode one table's rows as the other's.
                Replace(Membership, "user_uid", uid, reader, timestamps, stamped: true);
                // This runs after the incoming memberships are written, so a retired role named in
                // the payload is mapped onto its survivor on arrival too.
                MapRetiredMemberships(uid);
                // Reservations are only added, never replaced, so the first holder recorded on
                // this database keeps its row.
                AppendIfAbsent(Reservation, reader, timestamps);
            }

            return null;
        }

        /// <summary>
        /// Refuses a user row some <i>other</i> uid already holds the username of, on this
        /// database; see the class remarks.
        /// </summary>
        /// <param name="arriving">The uid the payload names.</param>
        /// <param name="values">The row’s values, the username second.</param>
        /// <returns>The refusal to report, or <see langword="null"/> to apply the row.</returns>
        private SharedRefusal? Clash(Guid arriving, IReadOnlyList<object?> values)
        {
            // A missing or empty username never clashes, so such a row is applied.
            if (values.Count < 2 || values[1] is not string username || username.Length == 0) return null;
            // A uid already present is an update of that user, even if its username changes. Only
            // a new uid can clash.
            if (Holds(arriving)) return null;          // same uid: the re-send is an update, never a clash
            // The refusal names both the arriving uid and the current holder so the clash can be
            // reported.
            Guid? holder = UidHolding(username);
            return holder is null || holder.Value == arriving ? null
                : new SharedRefusal(Kind, arriving, holder.Value, username, SharedRefusalReason.ContentMismatch);
        }

        /// <summary>Whether this database holds the given uid.</summary>
        private bool Holds(Guid uid)
        {
            sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, "SELECT 1 FROM app_user WHERE uid = ?1;");
            try
            {
                Span<byte> bytes = stackalloc byte[16];
                uid.TryWriteBytes(bytes, bigEndian: true, out _);
                raw.sqlite3_bind_blob(statement, 1, bytes);
                // A returned row means the uid is present; no row means it is not.
                return SqliteCall.Step(statement, connection.Handle);
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        }

        /// <summary>The uid holding the given username on this database, or <see langword="null"/>.</summary>
        private Guid? UidHolding(string username)
        {
            sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle,
                "SELECT uid FROM app_user WHERE username = ?1;");
            try
            {
                raw.sqlite3_bind_text(statement, 1, username);
                return SqliteCall.Step(statement, connection.Handle)
                    ? SharedTableRows.ReadUid(statement, 0) : null;
            }
            finally
            {
                raw.sqlite3_finalize(statement);
            }
        }

        /// <summary>
        /// Moves a just-written user off any retired role and onto its survivor.
        /// </summary>
        /// <remarks>
        /// A user who held a retired role is made an administrator with the default PIN
        /// flag cleared, and the membership moves to the surviving role.
        /// </remarks>
        private void MapRetiredMemberships(Guid userUid)
        {
            foreach ((Guid retired, Guid survivor) in ShippedRoles.Retired)
            {
                // The administrator update must come before the delete below, because its EXISTS
                // test needs the retired membership still in place.
                Execute(
                    "UPDATE app_user SET is_administrator = 1, pin_default = 0"
                    + " WHERE uid = ?1 AND EXISTS"
                    + " (SELECT 1 FROM user_role WHERE user_uid = ?1 AND role_uid = ?2);",
                    userUid, retired);

                // The survivor’s membership takes the retired one’s device and clock; a
                // membership of the survivor that already exists is kept as it is.
                SharedTableRows.Execute(connection, "INSERT OR IGNORE INTO user_role"
                    + " (user_uid, role_uid, device_ordinal, occurred_at_utc, sys_clock_utc,"
                    + " boot_session_id, mono_ticks, time_confidence)"
                    + " SELECT user_uid, ?3, device_ordinal, occurred_at_utc, sys_clock_utc,"
                    + " boot_session_id, mono_ticks, time_confidence FROM user_role"
                    + " WHERE user_uid = ?1 AND role_uid = ?2;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, userUid);
                        SecurityRowStamp.BindUid(statement, 2, retired);
                        SecurityRowStamp.BindUid(statement, 3, survivor);
                    });

                // Deleted last, once the flag and the survivor membership have been taken from it.
                // With no retired membership, all three statements change nothing.
                Execute("DELETE FROM user_role WHERE user_uid = ?1 AND role_uid = ?2;", userUid, retired);
            }
        }

        private void Execute(string sql, params Guid[] uids) => SharedTableRows.Execute(connection, sql,
            statement =>
            {
                for (int i = 0; i < uids.Length; i++) SecurityRowStamp.BindUid(statement, i + 1, uids[i]);
            });

        /// <summary>
        /// Inserts the payload’s child rows, ignoring any whose primary key already holds
        /// a row and therefore any whose earlier copy is kept; see
        /// <see cref="ISharedEntityHandler.Write"/>.
        /// </summary>
        private void AppendIfAbsent(SharedTable child, Reader reader, DocumentTimestamps timestamps)
        {
            // A missing count reads as zero and adds nothing.
            long count = reader.ReadNumber() ?? 0;
            for (long i = 0; i < count; i++)
            {
                IReadOnlyList<object?> values = SharedTableRows.Decode(reader, child.Columns.Count);
                string columns = string.Join(", ", child.Columns);
                // Two reservation columns plus the six stamp columns give ?1 to ?8.
                string placeholders = string.Join(", ", Enumerable.Range(1, child.Columns.Count + 6)
                    .Select(i => $@"?{i}"));
                SharedTableRows.Execute(connection, $@"INSERT OR IGNORE INTO {child.Name}"
                    + $@" ({columns}, device_ordinal, occurred_at_utc, sys_clock_utc,"
                    + $@" boot_session_id, mono_ticks, time_confidence) VALUES ({placeholders});",
                    statement =>
                    {
                        SharedTableRows.Bind(statement, values);
                        stamp.BindDeviceAndTime(statement, child.Columns.Count + 1, timestamps);
                    });
            }
        }

        /// <summary>
        /// Deletes the parent’s child rows and writes the payload’s, in payload order.
        /// </summary>
        private void Replace(SharedTable child, string parentColumn, Guid parentUid, Reader reader,
            DocumentTimestamps timestamps, bool stamped)
        {
            // Existing children are deleted first, so a child the sender no longer has also
            // disappears here. Within a parent, the payload is the whole truth.
            SharedTableRows.Execute(connection,
                $@"DELETE FROM {child.Name} WHERE {parentColumn} = ?1;",
                statement => SecurityRowStamp.BindUid(statement, 1, parentUid));

            // A missing count reads as zero, which after the delete leaves the parent with no
            // children.
            long count = reader.ReadNumber() ?? 0;
            for (long i = 0; i < count; i++)
            {
                IReadOnlyList<object?> values = SharedTableRows.Decode(reader, child.Columns.Count);
                string columns = string.Join(", ", child.Columns);
                // Stamped children need six more parameters. A membership's 2 columns bind ?1 to
                // ?8, a permission's 3 columns bind ?1 to ?3.
                string placeholders = string.Join(", ", Enumerable.Range(1,
                    child.Columns.Count + (stamped ? 6 : 0)).Select(i => $@"?{i}"));
                string extra = stamped
                    ? ", device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence" : "";
                SharedTableRows.Execute(connection,
                    $@"INSERT INTO {child.Name} ({columns}{extra}) VALUES ({placeholders});",
                    statement =>
                    {
                        SharedTableRows.Bind(statement, values);
                        if (stamped) stamp.BindDeviceAndTime(statement, child.Columns.Count + 1, timestamps);
                    });
            }
        }

        /// <summary>The whole shared population out of the catalogue, children attached.</summary>
        private IReadOnlyList<(Guid Uid, byte[] Payload)> Rows()
        {
            // Each child table is read once and grouped in memory, rather than queried once per
            // parent.
            Dictionary<Guid, List<IReadOnlyList<object?>>> permissionsByRole = Children(Permission, "role_uid");
            // Roles are listed before users, and each table in uid order. The same database
            // therefore always yields the same manifest order.
            List<(Guid Uid, byte[] Payload)> result = CatalogRead.Many(connection, $@"SELECT"
                + $@" {string.Join(", ", Role.Columns)} FROM role ORDER BY uid;",
                statement =>
                {
                    Guid uid = SharedTableRows.ReadUid(statement, 0);
                    Writer writer = new Writer();
                    // The root is written first, as Write reads it first. Rows are always sent in
                    // the current shape, never an older one.
                    writer.Write(RootRole);
                    SharedTableRows.Encode(statement, Role.Columns.Count, writer);
                    Append(writer, permissionsByRole, uid);
                    return (uid, writer.ToArray());
                }).ToList();

            Dictionary<Guid, List<IReadOnlyList<object?>>> membershipsByUser = Children(Membership, "user_uid");
            Dictionary<Guid, List<IReadOnlyList<object?>>> reservationsByUser = Children(Reservation, "first_user_uid");
            result.AddRange(CatalogRead.Many(connection, $@"SELECT"
                + $@" {string.Join(", ", User.Columns)} FROM app_user ORDER BY uid;",
                statement =>
                {
                    Guid uid = SharedTableRows.ReadUid(statement, 0);
                    Writer writer = new Writer();
                    // A user is always sent under RootUser, so peers running this build receive
                    // the full shape.
                    writer.Write(RootUser);
                    SharedTableRows.Encode(statement, User.Columns.Count, writer);
                    // Memberships are appended before reservations, matching the order Write reads
                    // them.
                    Append(writer, membershipsByUser, uid);
                    Append(writer, reservationsByUser, uid);
                    return (uid, writer.ToArray());
                }));
            return result;
        }

        /// <summary>Appends one child table’s grouped rows in the payload grammar.</summary>
        private static void Append(Writer writer, Dictionary<Guid, List<IReadOnlyList<object?>>> children, Guid parentUid)
        {
            List<IReadOnlyList<object?>> rows = children.TryGetValue(parentUid, out List<IReadOnlyList<object?>>? present) ? present : [];
            // The count comes before the rows, and a parent with no children writes a count of
            // zero. Write reads this as an empty child set.
            writer.Write(rows.Count);
            foreach (IReadOnlyList<object?> row in rows)
            {
                foreach (object? value in row)
                {
                    // Only the four value types Children produces are written: null, integer, text
                    // and blob.
                    switch (value)
                    {
                        case null: writer.WriteNull(); break;
                        case long number: writer.Write(number); break;
                        case string text: writer.Write(text); break;
                        case byte[] bytes: writer.WriteBlob(bytes); break;
                    }
                }
            }
        }

        /// <summary>Every row of a child table, grouped by the identifier of its parent.</summary>
        private Dictionary<Guid, List<IReadOnlyList<object?>>> Children(SharedTable child, string parentColumn)
        {
            Dictionary<Guid, List<IReadOnlyList<object?>>> byParent = new Dictionary<Guid, List<IReadOnlyList<object?>>>();
            // The parent's uid can be in any column. For reservations it is the second, index 1.
            int parentAt = child.Columns.ToList().IndexOf(parentColumn);
            _ = CatalogRead.Many(connection, $@"SELECT {string.Join(", ", child.Columns)}"
                + $@" FROM {child.Name} ORDER BY {string.Join(", ", child.Columns)};",
                statement =>
                {
                    object?[] values = new object?[child.Columns.Count];
                    for (int i = 0; i < child.Columns.Count; i++)
                        values[i] = raw.sqlite3_column_type(statement, i) switch
                        {
                            raw.SQLITE_NULL => null,
                            raw.SQLITE_INTEGER => raw.sqlite3_column_int64(statement, i),
                            raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, i).utf8_to_string(),
                            _ => raw.sqlite3_column_blob(statement, i).ToArray(),
                        };
                    // Children are grouped by the uid their row names, so a child whose parent is
                    // absent is never sent.
                    Guid parent = SharedTableRows.ReadUid(statement, parentAt);
                    if (!byParent.TryGetValue(parent, out List<IReadOnlyList<object?>>? rows)) byParent[parent] = rows = [];
                    rows.Add(values);
                    // The return value is discarded; rows are collected into byParent as a side
                    // effect.
                    return 0;
                });
            return byParent;
        }
    }
}
