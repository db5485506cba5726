using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// The setting_value rows that replicate: those at business or branch scope. A value
/// at any narrower scope names one machine or person and never crosses.
/// </summary>
[EditionFeature(Feature.SalesAndPayments)]
public sealed class SqliteSettingSharedHandler : ISharedEntityHandler
{
    private const int Business = 1;
    private const int Branch = 2;

    private readonly DatastoreConnection connection;
    private readonly SecurityRowStamp stamp;

    public SqliteSettingSharedHandler(
        DatastoreConnection connection,
        IClock clock,
        Func<TimeConfidence> confidence,
        int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(confidence);
        this.connection = connection;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    public SharedEntityKind Kind => SharedEntityKind.Setting;

    /// <summary>
    /// A definition's value may replicate only at business or branch scope (CFG-SET-*).
    /// The narrowest scope a definition writes at is the one that pins it; a definition
    /// that answers to device, user or session scope never leaves its machine.
    /// </summary>
    public static bool Replicable(string definitionId, int scopeType)
    {
        // Business is 1 and Branch is 2. Any other scope is refused before the catalogue is
        // consulted.
        if (scopeType is not (Business or Branch))
        {
            return false;
        }

        var definition = SettingsCatalog.Find(definitionId);
        // An id missing from the catalogue never replicates, so an unknown definition cannot cross
        // even at branch scope.
        return definition is not null && (int)definition.NarrowestScope <= Branch;
    }

    public IReadOnlyList<SharedManifestEntry> Manifest()
    {
        var entries = new List<SharedManifestEntry>();
        entries.AddRange(Rows().Select(row => new SharedManifestEntry(
            Kind,
            row.Key,
            SharedRowCodec.ContentHash(row.Payload))));
        return entries;
    }

    public IReadOnlyList<SharedRow> Read(IReadOnlyList<SharedEntityKey> keys)
    {
        ArgumentNullException.ThrowIfNull(keys);
        // Only composite keys can name a setting. A uid key matches nothing and is passed over.
        var wanted = keys.Where(key => key.IsComposite).ToHashSet();
        var rows = new List<SharedRow>();
        rows.AddRange(Rows()
            .Where(row => wanted.Contains(row.Key))
            .Select(row => new SharedRow(
                Kind,
                row.Key,
                SharedRowCodec.ContentHash(row.Payload),
                row.Payload)));
        return rows;
    }

    public SharedRefusal? Write(SharedRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != Kind)
        {
            throw new InvalidOperationException(FormattableString.Invariant($"A {row.Kind} row reached the setting handler."));
        }

        var key = row.Key;
        if (!key.IsComposite)
        {
            throw new InvalidOperationException("A setting is named by (definition_id, scope_type, scope_uid), never by a uid.");
        }

        var values = SharedTableRows.Decode(new SharedRowCodec.Reader(row.Payload), Value.Columns.Count);
        // Positions follow Value.Columns: definition_id, scope_type, scope_uid.
        var definitionId = values[0] as string ?? throw new InvalidOperationException("A setting payload carries no definition id.");
        var scopeType = values[1] as long? ?? throw new InvalidOperationException("A setting payload carries no scope.");
        if (values[2] is not byte[] scopeUid || scopeUid.Length != 16)
        {
            throw new InvalidOperationException("A setting payload carries no scope uid.");
        }

        // The key is rebuilt from the payload, so a body cannot be stored under an envelope key
        // that names another setting.
        var named = SharedEntityKey.ForSetting(definitionId, (int)scopeType, new Guid(scopeUid, bigEndian: true));
        if (named != row.Key)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A setting payload describes {named} and arrived keyed {row.Key}. A body and its envelope naming two rows is never applied to either."));
        }

        // A narrower setting is rejected with an exception rather than a refusal, so it never
        // reaches the table.
        if (!Replicable(definitionId, (int)scopeType))
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"A setting '{definitionId}' at scope {scopeType} is narrower than branch scope and is not replicated (CFG-SET-*)."));
        }

        // Stamped from this machine's own device and clock, as every local write is.
        var timestamps = stamp.Take();
        // The upsert key is the same triple that names the row, so each definition and scope pair
        // holds exactly one value.
        SharedTableRows.Execute(
            connection,
            SharedTableRows.Upsert(Value, ["definition_id", "scope_type", "scope_uid"]),
            statement =>
            {
                SharedTableRows.Bind(statement, values, 1);
                stamp.BindDeviceAndTime(statement, Value.Columns.Count + 1, timestamps);
            });

        return null;
    }

    private List<(SharedEntityKey Key, byte[] Payload)> Rows() => CatalogRead.Many(
        connection,
        FormattableString.Invariant($"SELECT {string.Join(", ", Value.Columns)} FROM setting_value WHERE scope_type IN ({Business}, {Branch}) ORDER BY definition_id, scope_type, scope_uid;"),
        null,
        statement =>
        {
            // scope_type alone does not decide whether the row leaves - Replicable also
            // catches a value the catalogue never carried or one whose definition answers
            // to a narrower scope.
            var definitionId = raw.sqlite3_column_text(statement, 0).utf8_to_string();
            var scopeType = (int)raw.sqlite3_column_int64(statement, 1);
            var uid = SharedTableRows.ReadUid(statement, 2);
            var writer = new SharedRowCodec.Writer();
            SharedTableRows.Encode(statement, Value.Columns.Count, writer);
            // Rows that fail Replicable are dropped after the read, so the manifest and Read offer
            // exactly the set that Write would accept.
            return (Replicable(definitionId, scopeType), SharedEntityKey.ForSetting(definitionId, scopeType, uid), writer.ToArray());
        })
        .Where(row => row.Item1)
        .Select(row => (row.Item2, row.Item3))
        .ToList();

    private static readonly SharedTable Value = new(
        "setting_value",
        "definition_id",
        ["definition_id", "scope_type", "scope_uid", "kind", "value_int", "value_text"]);

    /// <summary>
    /// The table the handler carries, for the schema's validation.
    /// </summary>
    public static IReadOnlyList<SharedTable> CarriedTables { get; } = [Value];
}
