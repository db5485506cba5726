/*
 * Lists, saves and removes transfer approval rules through the DatastoreWriter. Reads use the
 * writer's read path, while Save and Remove submit a write and block on its result. Save first
 * settles which uid the rule gets, then upserts on that uid, stamping the row with the acting user
 * and the clock's effective time. It returns the rule carrying the uid it was stored under.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The shop's transfer approval rules (<c>transfer_approval_rule</c>): one rule per source and
/// destination pair, an empty location standing for any. A rule saved without a uid takes the
/// uid of the rule already on that pair, or a new one.
/// </summary>
public sealed class SqliteTransferApprovalRuleStore : ITransferApprovalRuleStore
{
    private readonly DatastoreWriter writer;
    private readonly IClock clock;
    private readonly IIdGenerator ids;
    /// <summary>
    /// List applies this currency to every stored minimum value it reads back, because the table
    /// holds only the scaled amount.
    /// </summary>
    private readonly Currency currency;

    public SqliteTransferApprovalRuleStore(DatastoreWriter writer, IClock clock, IIdGenerator ids, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(ids);
        this.writer = writer;
        this.clock = clock;
        this.ids = ids;
        this.currency = currency;
    }

    /// <inheritdoc />
    public IReadOnlyList<TransferApprovalRule> List() => writer.Read<IReadOnlyList<TransferApprovalRule>>(connection =>
        CatalogRead.Many(connection,
            "SELECT uid, source_location_uid, destination_location_uid, mode, minimum_value_e4 FROM transfer_approval_rule ORDER BY uid;",
            bind: null,
            statement => new TransferApprovalRule(
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
                Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 2)),
                (ApprovalMode)raw.sqlite3_column_int(statement, 3),
                CatalogRead.NullableMoney(statement, 4, currency))));

    /// <inheritdoc />
    public TransferApprovalRule Save(TransferApprovalRule rule, Guid actorUid)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // The save time is read from the clock once, before the write is submitted, and bound as
        // integer microseconds.
        var savedAt = SecurityRowStamp.ToMicroseconds(clock.Effective);
        return writer.Submit(connection =>
        {
            var uid = rule.Uid;
            // A rule with no uid adopts the uid of a rule already stored on the same source and
            // destination, so saving it overwrites that rule rather than adding a second one. For
            // example, saving an empty-uid rule for A to B while rule X exists on A to B gives uid
            // X, and the upsert below updates X in place. If no rule matches, a new id is
            // generated.
            if (uid == Guid.Empty)
            {
                var existing = CatalogRead.Many(connection,
                    "SELECT uid FROM transfer_approval_rule WHERE source_location_uid = ?1 AND destination_location_uid = ?2 LIMIT 1;",
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, rule.SourceLocationUid);
                        SecurityRowStamp.BindUid(statement, 2, rule.DestinationLocationUid);
                    },
                    statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));
                uid = existing.Count > 0 ? existing[0] : ids.NewId();
            }

            // The upsert is keyed on uid. A new uid inserts a row, and an existing uid has every
            // other column replaced, including who saved it and when.
            SecurityRowStamp.Execute(connection,
                """
                INSERT INTO transfer_approval_rule (
                  uid, source_location_uid, destination_location_uid, mode, minimum_value_e4, saved_by_uid, saved_at_utc)
                VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7)
                ON CONFLICT (uid) DO UPDATE SET
                  source_location_uid = excluded.source_location_uid,
                  destination_location_uid = excluded.destination_location_uid,
                  mode = excluded.mode,
                  minimum_value_e4 = excluded.minimum_value_e4,
                  saved_by_uid = excluded.saved_by_uid,
                  saved_at_utc = excluded.saved_at_utc;
                """,
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, uid);
                    SecurityRowStamp.BindUid(statement, 2, rule.SourceLocationUid);
                    SecurityRowStamp.BindUid(statement, 3, rule.DestinationLocationUid);
                    raw.sqlite3_bind_int(statement, 4, (int)rule.Mode);
                    // A missing minimum value is stored as NULL rather than zero.
                    if (rule.MinimumValue is { } minimum)
                    {
                        raw.sqlite3_bind_int64(statement, 5, minimum.ScaledUnits);
                    }
                    else
                    {
                        raw.sqlite3_bind_null(statement, 5);
                    }

                    SecurityRowStamp.BindUid(statement, 6, actorUid);
                    raw.sqlite3_bind_int64(statement, 7, savedAt);
                });
            // Returns a copy holding the resolved uid; the caller's rule is left unchanged.
            return rule with { Uid = uid };
        }).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public bool Remove(Guid uid) => writer.Submit(connection =>
    {
        SecurityRowStamp.Execute(connection, "DELETE FROM transfer_approval_rule WHERE uid = ?1;",
            statement => SecurityRowStamp.BindUid(statement, 1, uid));
        // sqlite3_changes reports the rows changed by the most recent statement on this
        // connection, which is the DELETE, so an unknown uid gives false.
        return raw.sqlite3_changes(connection.Handle) > 0;
    }).GetAwaiter().GetResult();
}
