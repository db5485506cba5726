/*
 * Stores expense categories in the SQLite table expense_category through a shared DatastoreWriter.
 * Reads go through writer.Read and turn each row into a category with ReadCategory. Writes are
 * submitted to the writer, and the caller blocks until they finish. Add also writes a
 * device-and-time stamp taken from SecurityRowStamp. Update changes only the name, parent and
 * archive flag, so uid, code and the stamp columns keep their inserted values.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Finance;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Domain.Finance;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

public sealed class SqliteExpenseCategoryStore : IExpenseCategoryStore
{
	/// <summary>
	/// The order here must match the column ordinals 0 to 4 that ReadCategory reads; reordering
	/// only one of them would misread rows.
	/// </summary>
	private const string Columns = "uid, code, name, parent_uid, is_archived";

	private readonly DatastoreWriter writer;
	/// <summary>
	/// Built from the clock, the confidence source and the device ordinal, and used only by Add.
	/// </summary>
	private readonly SecurityRowStamp stamp;

	public SqliteExpenseCategoryStore(DatastoreWriter writer, IClock clock, Func<TimeConfidence> confidence, int deviceOrdinal)
	{
		ArgumentNullException.ThrowIfNull(writer);
		this.writer = writer;
		stamp = new SecurityRowStamp(clock, confidence, deviceOrdinal);
	}

	public ExpenseCategory? Find(Guid uid)
	{
		return writer.Read((DatastoreConnection connection) =>
			CatalogRead.One(connection,
				FormattableString.Invariant($"SELECT {Columns} FROM expense_category WHERE uid = ?1;"),
				(sqlite3_stmt statement) => SecurityRowStamp.BindUid(statement, 1, uid),
				ReadCategory));
	}

	public ExpenseCategory? FindByCode(string code)
	{
		return writer.Read((DatastoreConnection connection) =>
			CatalogRead.One(connection,
				FormattableString.Invariant($"SELECT {Columns} FROM expense_category WHERE code = ?1;"),
				(sqlite3_stmt statement) => raw.sqlite3_bind_text(statement, 1, code ?? string.Empty),
				ReadCategory));
	}

	public IReadOnlyList<ExpenseCategory> List(bool includeArchived)
	{
		return writer.Read((DatastoreConnection connection) => CatalogRead.Many(connection,
			FormattableString.Invariant(
				$"""
				SELECT {Columns} FROM expense_category
				WHERE ?1 = 1 OR is_archived = 0
				ORDER BY name COLLATE NOCASE, uid;
				"""),
			(sqlite3_stmt statement) => raw.sqlite3_bind_int(statement, 1, includeArchived ? 1 : 0),
			ReadCategory));
	}

	public void Add(ExpenseCategory category)
	{
		ArgumentNullException.ThrowIfNull(category);
		// The timestamps are taken before the write is submitted, and the lambda captures them, so
		// the same values are bound whenever the insert actually runs.
		DocumentTimestamps timestamps = stamp.Take();
		writer.Submit((DatastoreConnection connection) =>
			SecurityRowStamp.Execute(connection,
				"""
				INSERT INTO expense_category (
				  uid, code, name, parent_uid, is_archived,
				  device_ordinal, occurred_at_utc, sys_clock_utc, boot_session_id, mono_ticks, time_confidence)
				VALUES (?1, ?2, ?3, ?4, ?5, ?6, ?7, ?8, ?9, ?10, ?11);
				""",
				(sqlite3_stmt statement) =>
				{
					SecurityRowStamp.BindUid(statement, 1, category.Uid);
					raw.sqlite3_bind_text(statement, 2, category.Code);
					raw.sqlite3_bind_text(statement, 3, category.Name);
					CatalogRead.BindNullableUid(statement, 4, category.ParentUid);
					raw.sqlite3_bind_int(statement, 5, category.IsArchived ? 1 : 0);
					// Starts at parameter 6, the first of the six device and time columns in the
					// INSERT.
					stamp.BindDeviceAndTime(statement, 6, timestamps);
				})).GetAwaiter().GetResult();
	}

	public void Update(ExpenseCategory category)
	{
		ArgumentNullException.ThrowIfNull(category);
		// Matches by uid alone; an unknown uid changes no rows, and nothing here reports that.
		writer.Submit((DatastoreConnection connection) =>
			SecurityRowStamp.Execute(connection,
				"""
				UPDATE expense_category
				SET name = ?2, parent_uid = ?3, is_archived = ?4
				WHERE uid = ?1;
				""",
				(sqlite3_stmt statement) =>
				{
					SecurityRowStamp.BindUid(statement, 1, category.Uid);
					raw.sqlite3_bind_text(statement, 2, category.Name);
					CatalogRead.BindNullableUid(statement, 3, category.ParentUid);
					raw.sqlite3_bind_int(statement, 4, category.IsArchived ? 1 : 0);
				})).GetAwaiter().GetResult();
	}

	/// <summary>
	/// The archive flag counts as true only when the stored integer is exactly 1.
	/// </summary>
	private static ExpenseCategory ReadCategory(sqlite3_stmt statement) =>
		new(Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)),
			raw.sqlite3_column_text(statement, 1).utf8_to_string(),
			raw.sqlite3_column_text(statement, 2).utf8_to_string(),
			CatalogRead.NullableUid(statement, 3),
			raw.sqlite3_column_int(statement, 4) == 1);
}
