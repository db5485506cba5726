using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Carries a lot's mutable truth from a received <b>batch_event</b> onto the
/// <b>batch</b> row inside the same apply unit.
///
/// <para>An event is lifted only when no later edit of the same lot is already
/// here — committed, or earlier in this very unit — so an older edit never
/// overwrites a newer one.</para>
/// </summary>
[EditionFeature(Feature.MultiBranch)]
internal static class BatchEditEffects
{
	private const string LatestEditSql = "SELECT max(uid) FROM batch_event WHERE batch_uid = ?1;";

	// The lot's mutable columns, taken from the event.
	private const string BringLotSql =
		@"UPDATE batch SET
  manufactured_on = ?2, expires_on = ?3, received_cost_e4 = ?4, mrp_e4 = ?5,
  supplier_uid = ?6, receipt_uid = ?7, state = ?8
WHERE uid = ?1;";

	internal static void Apply(DatastoreConnection connection, IReadOnlyList<DocumentRow> rows)
	{
		foreach (DocumentRow row in rows.Where(row => row.Table == DocumentTable.BatchEvent)) {
			byte[]? uid = Blob(row, "uid");
			if (uid is null) {
				continue;
			}
			byte[]? batch = Blob(row, "batch_uid");
			if (batch is null) {
				continue;
			}
			byte[]? kept = LatestKnown(connection, batch);
			if (kept is not null && kept.AsSpan().SequenceCompareTo(uid) > 0) {
				continue;
			}

			sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, BringLotSql);
			try {
				raw.sqlite3_bind_blob(statement, 1, batch);
				DeviceRegisterEffects.Bind(statement, 2, row.Field("manufactured_on"));
				DeviceRegisterEffects.Bind(statement, 3, row.Field("expires_on"));
				DeviceRegisterEffects.Bind(statement, 4, row.Field("received_cost_e4"));
				DeviceRegisterEffects.Bind(statement, 5, row.Field("mrp_e4"));
				DeviceRegisterEffects.Bind(statement, 6, row.Field("supplier_uid"));
				DeviceRegisterEffects.Bind(statement, 7, row.Field("receipt_uid"));
				DeviceRegisterEffects.Bind(statement, 8, row.Field("state"));
				SqliteCall.Step(statement, connection.Handle);
			}
			finally {
				raw.sqlite3_finalize(statement);
			}
		}
	}

	/// <summary>
	/// The newest edit of the lot already present — committed, or earlier in
	/// this very unit.
	/// </summary>
	private static byte[]? LatestKnown(DatastoreConnection connection, byte[] lot)
	{
		sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, LatestEditSql);
		try {
			raw.sqlite3_bind_blob(statement, 1, lot);
			return SqliteCall.Step(statement, connection.Handle) && raw.sqlite3_column_type(statement, 0) == raw.SQLITE_BLOB
				? raw.sqlite3_column_blob(statement, 0).ToArray()
				: null;
		}
		finally {
			raw.sqlite3_finalize(statement);
		}
	}

	private static byte[]? Blob(DocumentRow row, string column)
	{
		return row.Field(column) is { Kind: DocumentValueKind.Blob, Bytes.Length: 16 } value ? value.Bytes.ToArray() : null;
	}
}
