/*
 * Mirrors tax components and tax groups between the local SQLite store and the shared-entity sync
 * path. Rows builds one payload per row. Each payload holds a root tag and then the row's columns.
 * A group's payload also holds a member count and each membership row. Manifest hashes those
 * payloads, and Read returns the ones whose uid was asked for. Write reverses the same layout: the
 * root tag picks the table, the row is upserted with a device and time stamp, and a group's
 * membership is deleted and reinserted from the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The persistence side of the tax-group entity: its own table and its own group-membership table.
///
/// <para>
/// A tax group rides this seam whole. Routing a membership row through the generic handler would key it
/// by its own uid and leave the group's membership a thing the per-table hub could forge.
/// </para>
/// </summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class SqliteTaxGroupSharedHandler : ISharedEntityHandler
{
    /// <summary>
    /// These tags are written first in every payload so that Write knows which table the following
    /// columns belong to. A component is tagged 1 and a group is tagged 2.
    /// </summary>
    private const int RootComponent = 1;
    private const int RootGroup = 2;

    private readonly DatastoreConnection connection;
    private readonly SecurityRowStamp stamp;

    public SqliteTaxGroupSharedHandler(DatastoreConnection connection, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        // One stamp source serves every write. It supplies the device ordinal and time values that
        // are bound after each row's columns.
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public SharedEntityKind Kind => SharedEntityKind.TaxGroup;

    public IReadOnlyList<SharedManifestEntry> Manifest()
    {
        var entries = new List<SharedManifestEntry>();
        // The manifest encodes every row of both tables, including each group's membership, so a
        // change in membership alters that group's hash.
        entries.AddRange(Rows().Select(row => new SharedManifestEntry(Kind, SharedEntityKey.ForUid(row.Uid), SharedRowCodec.ContentHash(row.Payload))));
        return entries;
    }

    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Composite keys are dropped because no tax row is keyed that way. A duplicated uid
        // collapses in the set, so each matching row is returned once.
        var wanted = keys.Where(key => !key.IsComposite).Select(key => key.Uid).ToHashSet();
        var rows = new List<SharedRow>();
        // Read encodes all rows and filters them in memory, so its cost does not shrink with the
        // number of keys asked for.
        rows.AddRange(Rows().Where(row => wanted.Contains(row.Uid)).Select(row => new SharedRow(Kind, SharedEntityKey.ForUid(row.Uid), SharedRowCodec.ContentHash(row.Payload), row.Payload)));
        return rows;
    }

    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
        {
            throw new InvalidOperationException($"A {row.Kind} row reached the tax handler.");
        }

        if (row.Key.IsComposite)
        {
            throw new InvalidOperationException("A tax row is named by its uid, never by a composite key.");
        }

        var reader = new SharedRowCodec.Reader(row.Payload);
        // The root tag comes first, mirroring the layout that Rows writes.
        var root = reader.ReadNumber() ?? throw new InvalidOperationException("A tax payload declares no root.");
        var table = root switch
        {
            RootComponent => Component,
            RootGroup => Group,
            _ => throw new InvalidOperationException($"A tax payload declares root {root}, which this build does not carry."),
        };

        // Exactly as many values are decoded as the chosen table has columns: 19 for a component
        // and 10 for a group. This leaves the reader positioned on a group's member count.
        var values = SharedTableRows.Decode(reader, table.Columns.Count);
        if (values[0] is not byte[] keyBytes || keyBytes.Length != 16)
        {
            throw new InvalidOperationException("A tax payload carries no uid in its first column.");
        }

        // The uid bytes are read big-endian, as the row was encoded. The body's uid must equal the
        // envelope key before anything is written.
        var uid = new Guid(keyBytes, bigEndian: true);
        if (uid != row.Key.Uid)
        {
            throw new InvalidOperationException($"A {table.Name} payload describes {uid:N} and arrived keyed {row.Key}. A body and its envelope naming two rows is never applied to either.");
        }

        // Timestamps are taken only after every check has passed, and the same values serve the
        // whole write.
        var timestamps = stamp.Take();
        SharedTableRows.Execute(connection, SharedTableRows.Upsert(table, [table.KeyColumn]), statement =>
        {
            SharedTableRows.Bind(statement, values, 1);
            // Device and time parameters start right after the row's columns. For a group with 10
            // columns, they begin at parameter 11.
            stamp.BindDeviceAndTime(statement, table.Columns.Count + 1, timestamps);
        });

        // A group additionally carries its membership, replaced whole in the same pass the group travelled
        // in.
        if (root != RootGroup)
        {
            return null;
        }

        // Existing membership is cleared before the count is read. A missing count is treated as
        // 0, so a payload that ends after the group columns leaves the group with no members.
        SharedTableRows.Execute(connection, "DELETE FROM tax_group_component WHERE group_uid = ?1;", statement => SecurityRowStamp.BindUid(statement, 1, uid));
        var members = reader.ReadNumber() ?? 0;
        for (var i = 0; i < members; i++)
        {
            var member = SharedTableRows.Decode(reader, Membership.Columns.Count);
            // The member's group_uid is rebound to the group's own uid, whatever the payload carried.
            SharedTableRows.Execute(connection, "INSERT INTO tax_group_component (group_uid, ordinal, component_uid) VALUES (?1, ?2, ?3);", statement =>
            {
                // All three decoded values bind to parameters 1 to 3, and then parameter 1 is
                // overwritten with the group's uid.
                SharedTableRows.Bind(statement, member, 1);
                SecurityRowStamp.BindUid(statement, 1, uid);
            });
        }

        return null;
    }

    /// <summary>Every component, then every group with its membership, each ordered by uid.</summary>
    private List<(Guid Uid, byte[] Payload)> Rows()
    {
        // Components are listed before groups, and each table is ordered by uid, so the row order
        // is the same from call to call.
        var rows = CatalogRead.Many(
            connection,
            FormattableString.Invariant($"SELECT {string.Join(", ", Component.Columns)} FROM tax_component ORDER BY uid;"),
            null,
            statement =>
            {
                var writer = new SharedRowCodec.Writer();
                writer.Write(RootComponent);
                SharedTableRows.Encode(statement, Component.Columns.Count, writer);
                return (SharedTableRows.ReadUid(statement, 0), writer.ToArray());
            })
        .ToList();

        // Membership is read once up front and then looked up per group, rather than queried once
        // for each group.
        var membership = ReadMembership();
        rows.AddRange(CatalogRead.Many(
            connection,
            FormattableString.Invariant($"SELECT {string.Join(", ", Group.Columns)} FROM tax_group ORDER BY uid;"),
            null,
            statement =>
            {
                var uid = SharedTableRows.ReadUid(statement, 0);
                var writer = new SharedRowCodec.Writer();
                writer.Write(RootGroup);
                SharedTableRows.Encode(statement, Group.Columns.Count, writer);
                // A group with no membership rows still carries an explicit count of 0, which
                // Write reads back as an empty membership.
                var members = membership.TryGetValue(uid, out var found) ? found : [];
                writer.Write(members.Count);
                foreach (var row in members)
                {
                    foreach (var value in row)
                    {
                        // Values are written according to their runtime type. ReadMembership
                        // yields only byte arrays and longs, which land in the blob and integer
                        // cases.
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
                                writer.WriteBlob((byte[])value);
                                break;
                        }
                    }
                }

                return (uid, writer.ToArray());
            }));
        return rows;
    }

    private Dictionary<Guid, List<IReadOnlyList<object?>>> ReadMembership()
    {
        // Ordering by ordinal keeps each group's list in membership order. That is the order the
        // payload carries and the order in which Write reinserts the members.
        const string Sql = "SELECT group_uid, ordinal, component_uid FROM tax_group_component ORDER BY group_uid, ordinal;";
        var byGroup = new Dictionary<Guid, List<IReadOnlyList<object?>>>();
        CatalogRead.Many(connection, Sql, null, statement =>
        {
            var group = SharedTableRows.ReadUid(statement, 0);
            // Both uid columns are copied out as byte arrays and the ordinal as a long, matching
            // the cases the encoder switches on in Rows.
            object?[] row = [raw.sqlite3_column_blob(statement, 0).ToArray(), raw.sqlite3_column_int64(statement, 1), raw.sqlite3_column_blob(statement, 2).ToArray()];
            if (!byGroup.TryGetValue(group, out var members))
            {
                members = [];
                byGroup[group] = members;
            }

            members.Add(row);
            // The projected value is ignored, because the rows are collected into byGroup as a
            // side effect.
            return 0;
        });
        return byGroup;
    }

    /// <summary>
    /// Each column list fixes the select order in Rows and the decode count and bind order in
    /// Write. The first column must be the 16-byte uid.
    /// </summary>
    private static readonly SharedTable Component = new(
        "tax_component",
        "uid",
        ["uid", "code", "name", "name_urdu", "rate_type", "scaled_rate_e6", "fixed_amount_e4", "calculation_base", "rounding_mode", "effective_from_utc", "effective_to_utc", "authority", "authority_code", "reporting_code", "is_active", "legal_reference", "source_verified_utc", "origin", "condition_kind"]);

    private static readonly SharedTable Group = new(
        "tax_group",
        "uid",
        ["uid", "code", "name", "name_urdu", "treatment", "is_active", "is_archived", "legal_reference", "source_verified_utc", "origin"]);

    /// <summary>
    /// Only this descriptor's column count is used when decoding each member in Write. The inserts
    /// name their columns directly.
    /// </summary>
    private static readonly SharedTable Membership = new(
        "tax_group_component",
        "group_uid",
        ["group_uid", "ordinal", "component_uid"]);

    /// <summary>Membership travels with its group, so it belongs to this carried set and no other.</summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } = [Component, Group, Membership];
}
