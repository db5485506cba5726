using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Sync;

/// <summary>
/// Carries a serialised unit's mutable truth from its newest event onto the
/// <b>serial</b> row inside the same apply unit.
///
/// <para>The mutable columns are lifted only when the newest stock-ledger or
/// serial event of the unit in this document is at least as new as the newest
/// one already here, so a weaker image never overwrites a newer truth.</para>
/// </summary>
[EditionFeature(Feature.MultiBranch)]
internal static class DeviceRegisterEffects
{
	private const string LatestEventSql =
		@"SELECT max(latest) FROM (
  SELECT max(uid) AS latest FROM stock_ledger WHERE serial_uid = ?1
  UNION ALL
  SELECT max(uid) FROM serial_event WHERE serial_uid = ?1
);";

	// A serialised unit's mutable columns, lifted from the document's row.
	private static readonly string[] Mutable =
	[
		"product_uid", "state", "location_uid", "sold_sale_line_uid",
		"received_cost_e4", "supplier_uid", "receipt_uid", "selling_price_e4",
		"battery_health_percent", "battery_cycle_count", "condition_note",
		"cost_e4", "cost_carried_over", "condition", "min_price_e4", "facts_json",
	];

	private static readonly string UpdateSql =
		"UPDATE serial SET "
		+ string.Join(", ", Mutable.Select((column, at) => FormattableString.Invariant($"{column} = ?{at + 2}")))
		+ " WHERE uid = ?1;";

	/// <returns>
	/// Whether every unit's serial number and code claims are free on this
	/// terminal.
	/// </returns>
	internal static bool Admits(DatastoreConnection connection, IReadOnlyList<DocumentRow> rows)
	{
		foreach (DocumentRow row in rows.Where(row => row.Table == DocumentTable.Serial)) {
			byte[]? uid = Blob(row, "uid");
			if (uid is null) {
				continue;
			}
			string? number = Text(row, "serial_no");
			if (number is not null && HeldByAnother(connection, "SELECT 1 FROM serial WHERE serial_no = ?1 AND uid <> ?2;", number, uid)) {
				return false;
			}
		}

		foreach (DocumentRow row in rows.Where(row => row.Table == DocumentTable.SerialCode)) {
			byte[]? serial = Blob(row, "serial_uid");
			if (serial is null) {
				continue;
			}
			string? code = Text(row, "code");
			if (code is not null && HeldByAnother(connection, "SELECT 1 FROM serial_code WHERE code = ?1 AND serial_uid <> ?2;", code, serial)) {
				return false;
			}
		}
		return true;
	}

	internal static void Apply(DatastoreConnection connection, IReadOnlyList<DocumentRow> rows)
	{
		foreach (DocumentRow row in rows.Where(row => row.Table == DocumentTable.Serial)) {
			byte[]? uid = Blob(row, "uid");
			if (uid is null) {
				continue;
			}
			byte[]? newest = LatestInDocument(rows, uid);
			if (newest is null) {
				continue;
			}

			// The unit's newest event decides it: the row is lifted only when
			// no newer event is already here.
			byte[]? kept = LatestKnown(connection, uid);
			if (kept is null || Compare(newest, kept) >= 0) {
				Update(connection, row, uid);
			}
		}
	}

	/// <returns>
	/// The greatest stock-ledger or serial-event identifier <paramref name="unit"/>
	/// has among the document's rows, or <c>null</c>.
	/// </returns>
	private static byte[]? LatestInDocument(IReadOnlyList<DocumentRow> rows, byte[] unit)
	{
		byte[]? newest = null;
		foreach (DocumentRow candidate in rows) {
			if (candidate.Table is not (DocumentTable.StockLedger or DocumentTable.SerialEvent)) {
				continue;
			}
			byte[]? serial = Blob(candidate, "serial_uid");
			if (serial is null || !serial.AsSpan().SequenceEqual(unit)) {
				continue;
			}
			byte[]? uid = Blob(candidate, "uid");
			if (uid is not null && (newest is null || Compare(uid, newest) > 0)) {
				newest = uid;
			}
		}
		return newest;
	}

	/// <returns>The greatest such identifier on this computer, or <c>null</c>.</returns>
	private static byte[]? LatestKnown(DatastoreConnection connection, byte[] unit)
	{
		sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, LatestEventSql);
		try {
			raw.sqlite3_bind_blob(statement, 1, unit);
			return SqliteCall.Step(statement, connection.Handle) && raw.sqlite3_column_type(statement, 0) == raw.SQLITE_BLOB
				? raw.sqlite3_column_blob(statement, 0).ToArray()
				: null;
		}
		finally {
			raw.sqlite3_finalize(statement);
		}
	}

	private static void Update(DatastoreConnection connection, DocumentRow unit, byte[] uid)
	{
		sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, UpdateSql);
		try {
			raw.sqlite3_bind_blob(statement, 1, uid);
			for (int at = 0; at < Mutable.Length; at++) {
				Bind(statement, at + 2, unit.Field(Mutable[at]));
			}
			SqliteCall.Step(statement, connection.Handle);
		}
		finally {
			raw.sqlite3_finalize(statement);
		}
	}

	internal static void Bind(sqlite3_stmt statement, int index, DocumentValue? value)
	{
		if (value is null) {
			raw.sqlite3_bind_null(statement, index);
			return;
		}

		switch (value.Value.Kind) {
			case DocumentValueKind.Number:
				raw.sqlite3_bind_int64(statement, index, value.Value.Number);
				break;
			case DocumentValueKind.Text:
				DocumentValue text = value.Value;
				raw.sqlite3_bind_text(statement, index, text.Text ?? string.Empty);
				break;
			case DocumentValueKind.Blob:
				DocumentValue bytes = value.Value;
				raw.sqlite3_bind_blob(statement, index, bytes.Bytes.ToArray());
				break;
			default:
				raw.sqlite3_bind_null(statement, index);
				break;
		}
	}

	private static bool HeldByAnother(DatastoreConnection connection, string sql, string text, byte[] uid)
	{
		sqlite3_stmt statement = SqliteCall.PrepareForRead(connection.Handle, sql);
		try {
			raw.sqlite3_bind_text(statement, 1, text);
			raw.sqlite3_bind_blob(statement, 2, uid);
			return SqliteCall.Step(statement, connection.Handle);
		}
		finally {
			raw.sqlite3_finalize(statement);
		}
	}

	/// <summary>UUIDv7 identifiers ascend with time; their bytes compare that way.</summary>
	private static int Compare(byte[] left, byte[] right) => left.AsSpan().SequenceCompareTo(right);

	private static byte[]? Blob(DocumentRow row, string column)
	{
		return row.Field(column) is { Kind: DocumentValueKind.Blob, Bytes.Length: 16 } value ? value.Bytes.ToArray() : null;
	}

	private static string? Text(DocumentRow row, string column)
	{
		return row.Field(column) is { Kind: DocumentValueKind.Text } value ? value.Text : null;
	}
}
