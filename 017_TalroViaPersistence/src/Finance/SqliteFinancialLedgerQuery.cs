/*
 * Answers aggregate queries on financial_ledger by running SQL in background reads on the shared
 * DatastoreWriter. One query nets debits against credits for a single account code. The other
 * groups the ledger by source type and source uid and returns the debit and credit sums for each
 * document.
 */
using System;
using System.Collections.Generic;
using TalroVia.Application.Finance;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Finance;

public sealed class SqliteFinancialLedgerQuery : IFinancialLedgerQuery
{
	private readonly DatastoreWriter writer;

	public SqliteFinancialLedgerQuery(DatastoreWriter writer)
	{
		ArgumentNullException.ThrowIfNull(writer);
		this.writer = writer;
	}

	public long NetOnAccount(int accountCode)
	{
		IReadOnlyList<long> rows = writer.ReadInBackground((DatastoreConnection connection) => CatalogRead.Many(connection,
			"SELECT coalesce(sum(debit_e4), 0) - coalesce(sum(credit_e4), 0)\nFROM financial_ledger\nWHERE account_code = ?1;",
			(sqlite3_stmt statement) => raw.sqlite3_bind_int(statement, 1, accountCode),
			static (sqlite3_stmt statement) => raw.sqlite3_column_int64(statement, 0)));
		// Falls back to 0 when the read returns no list or an empty one.
		return rows != null && rows.Count > 0 ? rows[0] : 0;
	}

	public IReadOnlyList<DocumentBalance> DocumentBalances()
	{
		return writer.ReadInBackground(static (DatastoreConnection connection) => CatalogRead.Many(connection,
			"SELECT source_type, source_uid, sum(debit_e4), sum(credit_e4)\nFROM financial_ledger\nGROUP BY source_type, source_uid;",
			null,
			static (sqlite3_stmt statement) => new DocumentBalance(
				raw.sqlite3_column_int(statement, 0),
				Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 1)),
				raw.sqlite3_column_int64(statement, 2),
				raw.sqlite3_column_int64(statement, 3))));
	}
}
