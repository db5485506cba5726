/*
 * Reads and writes payment methods in payment_method through one DatastoreWriter. Save stamps the
 * write and blocks on SaveOn, which upserts by uid. SaveOn is static and takes the stamp and
 * timestamps, so a caller can write a method inside a transaction it already holds. The reference
 * fields are serialised with System.Text.Json as a list of StoredField records into one text
 * column, and rebuilt as PaymentReferenceField values on read. Null text is written as an empty
 * string and read back the same way, and an empty surcharge rule reads back as the no-surcharge
 * value.
 */
using System.Text.Json;
using TalroVia.Application.Payments;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Engine;
using SQLitePCL;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The shop's ways of being paid in <c>payment_method</c>: the class a method behaves as, its own
/// behaviour flags, the account it posts to, and the reference fields a tender asks for (kept as a
/// JSON list). A method is archived, never deleted: sales name it.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed class SqlitePaymentMethodStore : IPaymentMethodStore
{
    /// <summary>
    /// There are 19 columns here. With the six stamp columns, SaveOn binds 25 parameters, and
    /// ReadRow reads indexes 0 to 18 in this order.
    /// </summary>
    private const string Columns =
        "uid, code, name_key, custom_name, behaviour_class, opens_drawer, permits_change, permits_over_tender, requires_reference, " +
        "account_code, account_uid, account_name, requires_approval, surcharge_rule, display_order, shortcut_token, is_enabled, " +
        "is_archived, reference_fields";

    private readonly DatastoreWriter writer;
    private readonly SecurityRowStamp stamp;

    public SqlitePaymentMethodStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
    }

    /// <inheritdoc />
    public IReadOnlyList<PaymentMethod> List() => writer.Read(connection => CatalogRead.Many(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM payment_method ORDER BY is_archived, display_order, code, uid;"), null, ReadRow));

    /// <summary>The method, or null when none has the uid.</summary>
    public PaymentMethod Find(Guid uid) => writer.Read(connection => CatalogRead.One(connection,
        FormattableString.Invariant($"SELECT {Columns} FROM payment_method WHERE uid = ?1;"),
        statement => SecurityRowStamp.BindUid(statement, 1, uid), ReadRow))!;

    /// <summary>Writes the method, inserted or replaced by its uid.</summary>
    public void Save(PaymentMethod method)
    {
        ArgumentNullException.ThrowIfNull(method);
        // Taken before the delegate is handed to the writer, so one set of times stamps the whole
        // row.
        var timestamps = stamp.Take();
        writer.Submit(connection =>
        {
            SaveOn(connection, method, stamp, timestamps);
            return 0;
        }).GetAwaiter().GetResult();
    }

    /// <summary>Writes the method, inserted or replaced by its uid, on a connection whose transaction the caller owns.</summary>
    internal static void SaveOn(DatastoreConnection connection, PaymentMethod method, SecurityRowStamp stamp, DocumentTimestamps timestamps)
    {
        ArgumentNullException.ThrowIfNull(method);
        // ON CONFLICT(uid) turns a second save of the same uid into an update of every column
        // except uid, so a method keeps its identity across edits.
        SecurityRowStamp.Execute(connection, FormattableString.Invariant($"""
            INSERT INTO payment_method ({Columns}, device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
            VALUES ({string.Join(", ", Enumerable.Range(1, 25).Select(index => FormattableString.Invariant($"?{index}")))})
            ON CONFLICT(uid) DO UPDATE SET code = excluded.code, name_key = excluded.name_key, custom_name = excluded.custom_name,
              behaviour_class = excluded.behaviour_class, opens_drawer = excluded.opens_drawer, permits_change = excluded.permits_change,
              permits_over_tender = excluded.permits_over_tender, requires_reference = excluded.requires_reference,
              account_code = excluded.account_code, account_uid = excluded.account_uid, account_name = excluded.account_name,
              requires_approval = excluded.requires_approval, surcharge_rule = excluded.surcharge_rule,
              display_order = excluded.display_order, shortcut_token = excluded.shortcut_token, is_enabled = excluded.is_enabled,
              is_archived = excluded.is_archived, reference_fields = excluded.reference_fields,
              device_ordinal = excluded.device_ordinal, occurred_at_utc = excluded.occurred_at_utc, sys_clock_utc = excluded.sys_clock_utc,
              boot_session_id = excluded.boot_session_id, mono_ticks = excluded.mono_ticks, time_confidence = excluded.time_confidence;
            """),
            statement =>
            {
                SecurityRowStamp.BindUid(statement, 1, method.Uid);
                // Null text is stored as an empty string, and ReadRow's Text maps both NULL and
                // empty to an empty string.
                sqlite3_bind_text(statement, 2, method.Code ?? string.Empty);
                sqlite3_bind_text(statement, 3, method.NameKey ?? string.Empty);
                sqlite3_bind_text(statement, 4, method.CustomName ?? string.Empty);
                sqlite3_bind_int(statement, 5, (int)method.BehaviourClass);
                sqlite3_bind_int(statement, 6, method.Behaviour.OpensDrawer ? 1 : 0);
                sqlite3_bind_int(statement, 7, method.Behaviour.PermitsChange ? 1 : 0);
                sqlite3_bind_int(statement, 8, method.Behaviour.PermitsOverTender ? 1 : 0);
                sqlite3_bind_int(statement, 9, method.Behaviour.RequiresReference ? 1 : 0);
                sqlite3_bind_int(statement, 10, method.AccountCode);
                CatalogRead.BindNullableUid(statement, 11, method.AccountUid);
                sqlite3_bind_text(statement, 12, method.AccountName ?? string.Empty);
                sqlite3_bind_int(statement, 13, method.RequiresApproval ? 1 : 0);
                // A null rule is stored as NoSurcharge. ReadRow also maps an empty column back to
                // NoSurcharge, so either form reads the same.
                sqlite3_bind_text(statement, 14, method.SurchargeRule ?? PaymentMethod.NoSurcharge);
                sqlite3_bind_int(statement, 15, method.DisplayOrder);
                sqlite3_bind_text(statement, 16, method.ShortcutToken ?? string.Empty);
                sqlite3_bind_int(statement, 17, method.IsEnabled ? 1 : 0);
                sqlite3_bind_int(statement, 18, method.IsArchived ? 1 : 0);
                // Each field is copied into StoredField, so the JSON holds exactly Code, LabelKey,
                // IsRequired and Order. A method with no fields stores an empty JSON array.
                sqlite3_bind_text(statement, 19, JsonSerializer.Serialize(
                    method.ReferenceFields.Select(field => new StoredField(field.Code, field.LabelKey, field.IsRequired, field.Order)).ToList()));
                // Fills parameters 20 to 25, the six stamp columns.
                stamp.BindDeviceAndTime(statement, 20, timestamps);
            });
    }

    private static PaymentMethod ReadRow(sqlite3_stmt statement)
    {
        string Text(int index) => sqlite3_column_type(statement, index) == SQLITE_NULL
            ? string.Empty : sqlite3_column_text(statement, index).utf8_to_string();
        bool Flag(int index) => sqlite3_column_int(statement, index) != 0;
        // An empty column gives no fields. A stored JSON null deserialises to null and is likewise
        // turned into an empty list by the fallback below.
        var fields = Text(18);
        return new PaymentMethod
        {
            Uid = Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)),
            Code = Text(1),
            NameKey = Text(2),
            CustomName = Text(3),
            BehaviourClass = (PaymentBehaviourClass)sqlite3_column_int(statement, 4),
            Behaviour = new PaymentMethodBehaviour(Flag(5), Flag(6), Flag(7), Flag(8)),
            AccountCode = sqlite3_column_int(statement, 9),
            AccountUid = CatalogRead.NullableUid(statement, 10),
            AccountName = Text(11),
            RequiresApproval = Flag(12),
            SurchargeRule = Text(13) is { Length: > 0 } rule ? rule : PaymentMethod.NoSurcharge,
            DisplayOrder = sqlite3_column_int(statement, 14),
            ShortcutToken = Text(15),
            IsEnabled = Flag(16),
            IsArchived = Flag(17),
            ReferenceFields = fields.Length == 0
                ? []
                : [.. (JsonSerializer.Deserialize<List<StoredField>>(fields) ?? [])
                    .Select(field => new PaymentReferenceField(field.Code, field.LabelKey, field.IsRequired, field.Order))],
        };
    }

    /// <summary>One reference field as the JSON list keeps it.</summary>
    private sealed record StoredField(string Code, string LabelKey, bool IsRequired, int Order);
}
