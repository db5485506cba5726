/*
 * Keeps tax components and tax groups in SQLite and rebuilds groups with their components in
 * order. Reads go through writer.Read. Writes go through writer.Submit, and each write call waits
 * for the returned task before it returns. ListGroups loads every component, the membership rows
 * and the group rows, then joins them in memory. SaveComponent upserts one row. SaveGroup upserts
 * the group row and rewrites its membership rows inside one explicit transaction. Both writes take
 * their timestamps from the shared SecurityRowStamp before submitting and bind them as the six
 * trailing columns after the row's own values.
 */
using TalroVia.Application.Tax;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Tax;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The tax components in <c>tax_component</c> and the groups in <c>tax_group</c> that apply them,
/// in order (<c>tax_group_component</c>). A fixed amount is held in this shop's currency.
/// </summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteTaxGroupStore : ITaxGroupStore
{
    /// <summary>
    /// Column order fixes the column indexes ReadComponent reads, 0 to 18, and the parameter
    /// numbers SaveComponent binds, 1 to 19.
    /// </summary>
    private const string ComponentColumns =
        "uid, code, name, name_urdu, rate_type, scaled_rate_e6, fixed_amount_e4, calculation_base, rounding_mode, " +
        "effective_from_utc, effective_to_utc, authority, authority_code, reporting_code, is_active, legal_reference, " +
        "source_verified_utc, origin, condition_kind";

    /// <summary>
    /// Column order fixes the indexes ReadGroup reads, 0 to 9, and the parameter numbers SaveGroup
    /// binds, 1 to 10.
    /// </summary>
    private const string GroupColumns =
        "uid, code, name, name_urdu, treatment, is_active, is_archived, legal_reference, source_verified_utc, origin";

    private readonly DatastoreWriter writer;
    /// <summary>
    /// Used only when reading, to turn the stored fixed_amount_e4 back into money. SaveComponent
    /// stores ScaledUnits without checking its currency.
    /// </summary>
    private readonly Currency currency;
    private readonly SecurityRowStamp stamp;

    public SqliteTaxGroupStore(DatastoreWriter writer, Currency currency, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.currency = currency;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public IReadOnlyList<TaxGroup> ListGroups() => writer.Read(connection =>
    {
        // Keyed by uid so membership rows can be resolved. ToDictionary throws if two rows share a
        // uid, so this relies on uid being unique, as the ON CONFLICT(uid) upserts require.
        var components = Components(connection).ToDictionary(component => component.Uid);
        // Ordering by group_uid, then ordinal, lets the lookup keep each group's components in
        // saved ordinal order, since ToLookup preserves source order within a key.
        var members = CatalogRead.Many(connection, "SELECT group_uid, component_uid FROM tax_group_component ORDER BY group_uid, ordinal;", null,
                statement => (Group: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)), Component: Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 1))))
            .ToLookup(member => member.Group, member => member.Component);
        // Unarchived groups come first because is_archived 0 sorts before 1. Then come
        // case-insensitive names, with uid breaking ties. A group with no membership rows gets an
        // empty list, because a lookup returns an empty sequence for a missing key. A membership
        // row naming a component that is not in tax_component is dropped.
        return CatalogRead.Many(connection,
            FormattableString.Invariant($"SELECT {GroupColumns} FROM tax_group ORDER BY is_archived, name COLLATE NOCASE, uid;"), null,
            statement => ReadGroup(statement, uid => [.. members[uid].Where(components.ContainsKey).Select(component => components[component])]));
    });

    /// <inheritdoc />
    public IReadOnlyList<TaxComponent> ListComponents() => writer.Read(Components);

    /// <inheritdoc />
    public TaxGroup? FindGroup(Guid uid) => ListGroups().FirstOrDefault(group => group.Uid == uid);

    /// <inheritdoc />
    public void SaveComponent(TaxComponent component)
    {
        ArgumentNullException.ThrowIfNull(component);
        // Taken before Submit, so the timestamps describe this call, and every column stamped by
        // this save shares them.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // Twenty-five placeholders: the 19 component columns, then 6 stamp columns bound from
            // 20. On a uid conflict, every column except uid is overwritten, including the stamp
            // columns, so the row carries the latest save's timestamps.
            SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                INSERT INTO tax_component ({ComponentColumns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                VALUES ({Holes(25)})
                ON CONFLICT(uid) DO UPDATE SET code = excluded.code, name = excluded.name, name_urdu = excluded.name_urdu,
                  rate_type = excluded.rate_type, scaled_rate_e6 = excluded.scaled_rate_e6, fixed_amount_e4 = excluded.fixed_amount_e4,
                  calculation_base = excluded.calculation_base, rounding_mode = excluded.rounding_mode,
                  effective_from_utc = excluded.effective_from_utc, effective_to_utc = excluded.effective_to_utc,
                  authority = excluded.authority, authority_code = excluded.authority_code, reporting_code = excluded.reporting_code,
                  is_active = excluded.is_active, legal_reference = excluded.legal_reference,
                  source_verified_utc = excluded.source_verified_utc, origin = excluded.origin, condition_kind = excluded.condition_kind,
                  device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
                  boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
                """),
                statement =>
                {
                    SecurityRowStamp.BindUid(statement, 1, component.Uid);
                    // A null text value is stored as an empty string. The Text reader also turns
                    // NULL into empty, so null and empty read back the same.
                    sqlite3_bind_text(statement, 2, component.Code ?? string.Empty);
                    sqlite3_bind_text(statement, 3, component.Name ?? string.Empty);
                    sqlite3_bind_text(statement, 4, component.NameUrdu ?? string.Empty);
                    sqlite3_bind_int(statement, 5, (int)component.RateType);
                    sqlite3_bind_int64(statement, 6, component.Rate.ScaledRate);
                    // A component without a fixed amount stores NULL, which NullableMoney on read
                    // presumably maps back to no amount.
                    if (component.FixedAmount is { } fixedAmount) sqlite3_bind_int64(statement, 7, fixedAmount.ScaledUnits);
                    else sqlite3_bind_null(statement, 7);
                    sqlite3_bind_int(statement, 8, (int)component.CalculationBase);
                    sqlite3_bind_int(statement, 9, (int)component.Rounding);
                    sqlite3_bind_int64(statement, 10, component.EffectiveFromUtc);
                    BindLong(statement, 11, component.EffectiveToUtc);
                    sqlite3_bind_int(statement, 12, (int)component.Authority);
                    sqlite3_bind_text(statement, 13, component.AuthorityCode ?? string.Empty);
                    sqlite3_bind_text(statement, 14, component.ReportingCode ?? string.Empty);
                    sqlite3_bind_int(statement, 15, component.IsActive ? 1 : 0);
                    sqlite3_bind_text(statement, 16, component.LegalReference ?? string.Empty);
                    BindLong(statement, 17, component.SourceVerifiedUtc);
                    sqlite3_bind_int(statement, 18, (int)component.Origin);
                    sqlite3_bind_int(statement, 19, (int)component.Condition);
                    stamp.BindDeviceAndTime(statement, 20, timestamps);
                });
            // The submitted function must produce a value. Zero is a placeholder that nobody
            // reads.
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>Saves the group and replaces its ordered membership, in one transaction.</summary>
    public void SaveGroup(TaxGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            // IMMEDIATE takes the write lock at the start. The group row, the delete and the
            // re-inserts then land together or not at all.
            SqliteCall.Execute(connection.Handle, "BEGIN IMMEDIATE;");
            try
            {
                // Sixteen placeholders: 10 group columns, then 6 stamp columns bound from 11. The
                // upsert keeps the uid and replaces everything else.
                SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
                    INSERT INTO tax_group ({GroupColumns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
                    VALUES ({Holes(16)})
                    ON CONFLICT(uid) DO UPDATE SET code = excluded.code, name = excluded.name, name_urdu = excluded.name_urdu,
                      treatment = excluded.treatment, is_active = excluded.is_active, is_archived = excluded.is_archived,
                      legal_reference = excluded.legal_reference, source_verified_utc = excluded.source_verified_utc, origin = excluded.origin,
                      device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
                      boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
                    """),
                    statement =>
                    {
                        SecurityRowStamp.BindUid(statement, 1, group.Uid);
                        sqlite3_bind_text(statement, 2, group.Code ?? string.Empty);
                        sqlite3_bind_text(statement, 3, group.Name ?? string.Empty);
                        sqlite3_bind_text(statement, 4, group.NameUrdu ?? string.Empty);
                        sqlite3_bind_int(statement, 5, (int)group.Treatment);
                        sqlite3_bind_int(statement, 6, group.IsActive ? 1 : 0);
                        sqlite3_bind_int(statement, 7, group.IsArchived ? 1 : 0);
                        sqlite3_bind_text(statement, 8, group.LegalReference ?? string.Empty);
                        BindLong(statement, 9, group.SourceVerifiedUtc);
                        sqlite3_bind_int(statement, 10, (int)group.Origin);
                        stamp.BindDeviceAndTime(statement, 11, timestamps);
                    });
                // Membership is replaced, not merged. Deleting first means a component dropped
                // from the group disappears. An empty Components list leaves the group with no
                // members.
                SecurityRowStamp.Execute(connection, "DELETE FROM tax_group_component WHERE group_uid = ?1;",
                    statement => SecurityRowStamp.BindUid(statement, 1, group.Uid));
                var ordinal = 0;
                foreach (var component in group.Components)
                {
                    // Copied to a fresh local each pass, so the bind callback sees this
                    // iteration's value rather than the shared counter, which is incremented on
                    // every pass. For three components, the ordinals stored are 0, 1 and 2,
                    // matching list order.
                    var position = ordinal++;
                    SecurityRowStamp.Execute(connection, "INSERT INTO tax_group_component (group_uid, component_uid, ordinal) VALUES (?1, ?2, ?3);",
                        statement =>
                        {
                            SecurityRowStamp.BindUid(statement, 1, group.Uid);
                            SecurityRowStamp.BindUid(statement, 2, component.Uid);
                            sqlite3_bind_int(statement, 3, position);
                        });
                }

                SqliteCall.Execute(connection.Handle, "COMMIT;");
            }
            catch
            {
                // Any failure after BEGIN undoes the partial group and membership writes. The
                // exception is then rethrown unchanged to the caller.
                SqliteCall.Execute(connection.Handle, "ROLLBACK;");
                throw;
            }

            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Ordered by code, then uid. This is the order ListComponents returns, and the order in which
    /// the ListGroups dictionary is built.
    /// </summary>
    private IReadOnlyList<TaxComponent> Components(DatastoreConnection connection) => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {ComponentColumns} FROM tax_component ORDER BY code, uid;"), null, ReadComponent);

    /// <summary>
    /// Instance rather than static because NullableMoney needs this store's currency. The enum
    /// columns are cast straight from their stored integers without range checks.
    /// </summary>
    private TaxComponent ReadComponent(sqlite3_stmt statement) => new(
        Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
        Text(statement, 1),
        Text(statement, 2),
        Text(statement, 3),
        (TaxRateType)sqlite3_column_int(statement, 4),
        TaxRate.FromScaledRate(sqlite3_column_int64(statement, 5)),
        CatalogRead.NullableMoney(statement, 6, currency),
        (TaxCalculationBase)sqlite3_column_int(statement, 7),
        (RoundingMode)sqlite3_column_int(statement, 8),
        sqlite3_column_int64(statement, 9),
        NullableLong(statement, 10),
        (TaxAuthorityKind)sqlite3_column_int(statement, 11),
        Text(statement, 12),
        Text(statement, 13),
        sqlite3_column_int(statement, 14) != 0,
        Text(statement, 15),
        NullableLong(statement, 16),
        (TaxDefinitionOrigin)sqlite3_column_int(statement, 17),
        (TaxComponentCondition)sqlite3_column_int(statement, 18));

    /// <summary>
    /// The uid is read first so componentsOf can resolve this group's ordered members before the
    /// constructor runs.
    /// </summary>
    private static TaxGroup ReadGroup(sqlite3_stmt statement, Func<Guid, IReadOnlyList<TaxComponent>> componentsOf)
    {
        var uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0));
        return new TaxGroup(
            uid,
            Text(statement, 1),
            Text(statement, 2),
            Text(statement, 3),
            (TaxTreatment)sqlite3_column_int(statement, 4),
            componentsOf(uid),
            sqlite3_column_int(statement, 5) != 0,
            sqlite3_column_int(statement, 6) != 0,
            Text(statement, 7),
            NullableLong(statement, 8),
            (TaxDefinitionOrigin)sqlite3_column_int(statement, 9));
    }

    /// <summary>
    /// NULL reads as an empty string, matching the empty string the save methods write for a null
    /// value.
    /// </summary>
    private static string Text(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();

    private static long? NullableLong(sqlite3_stmt statement, int index) =>
        sqlite3_column_type(statement, index) == SQLITE_NULL ? null : sqlite3_column_int64(statement, index);

    /// <summary>
    /// Binds NULL when the value is absent, for example a component with no end date in
    /// effective_to_utc.
    /// </summary>
    private static void BindLong(sqlite3_stmt statement, int index, long? value)
    {
        if (value is { } number) sqlite3_bind_int64(statement, index, number);
        else sqlite3_bind_null(statement, index);
    }

    /// <summary>
    /// Produces numbered placeholders. For example, Holes(3) gives "?1, ?2, ?3". The numbers match
    /// the bind indexes used in the callbacks.
    /// </summary>
    private static string Holes(int count) =>
        string.Join(", ", Enumerable.Range(1, count).Select(index => FormattableString.Invariant($"?{index}")));
}
