using TalroVia.Application.StaffPay;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.StaffPay;

/// <summary>
/// Who last changed the pay rules, and when: the newest pay-settings change in the audit log, with
/// the person's name as the staff list holds it.
/// </summary>
[EditionFeature(Feature.StaffAttendance)]
public sealed class SqlitePaySettingsChangeSource : IPaySettingsChangeSource
{
    private readonly DatastoreWriter writer;

    public SqlitePaySettingsChangeSource(DatastoreWriter writer) =>
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <summary>The newest change; <c>null</c> while the rules were never changed.</summary>
    public PaySettingsChange? Latest() =>
        writer.Read(connection => CatalogRead.One(
            connection,
            """
            SELECT a.occurred_at_utc, a.actor_uid,
                   coalesce((SELECT coalesce(nullif(u.display_name, ''), nullif(u.full_name, ''), u.username)
                             FROM app_user u WHERE u.uid = a.actor_uid), '')
            FROM audit a
            WHERE a.action = ?1
            ORDER BY a.occurred_at_utc DESC, a.seq DESC
            LIMIT 1;
            """,
            statement => raw.sqlite3_bind_int(statement, 1, (int)AuditAction.PaySettingsChanged),
            statement => new PaySettingsChange(
                SecurityRowStamp.FromMicroseconds(raw.sqlite3_column_int64(statement, 0)),
                CatalogRead.NullableUid(statement, 1) ?? Guid.Empty,
                raw.sqlite3_column_text(statement, 2).utf8_to_string() ?? string.Empty)));
}
