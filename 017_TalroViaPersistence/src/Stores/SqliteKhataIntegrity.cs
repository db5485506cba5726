/*
 * Compares two ways the same Khata credit can be recorded and returns a report of where they
 * disagree. Run first reads credit-on-account payments per sale and credit-sale ledger postings
 * per document, and turns each mismatch into a KhataFinding. It then reads two totals: the number
 * of customers and the number of customer ledger entries. Both reads happen on one background
 * connection inside a single ReadInBackground callback, and every amount is priced in the currency
 * given to the constructor.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// SQLite-backed outstanding-Khata reconciliation.
/// </summary>
public sealed class SqliteKhataIntegrity : IKhataIntegrity
{
    /// <summary>
    /// credit_tender sums each sale's payments of the bound class, and posted nets debit minus
    /// credit for each document's ledger rows. The first half of the union keeps tenders with no
    /// posting (kind 1) or a different amount (kind 3); the second half keeps postings with no
    /// tender (kind 2). For example, a sale tendered at 5000000 but posted at 4000000 gives kind 3,
    /// with column 3 = 5000000 and column 4 = 4000000. Rows are ordered by sale uid.
    /// </summary>
    private const string Sql = """
        WITH credit_tender AS (
          SELECT p.sale_uid AS sale_uid,
                 s.customer_uid AS customer_uid,
                 s.business_number AS business_number,
                 SUM(p.amount_e4) AS amount_e4
            FROM payment p
            JOIN sale s ON s.uid = p.sale_uid
           WHERE p.method_class = ?1
             AND s.customer_uid <> zeroblob(16)
           GROUP BY p.sale_uid
        ),
        posted AS (
          SELECT l.document_uid AS sale_uid,
                 l.party_uid AS customer_uid,
                 l.document_number AS business_number,
                 SUM(l.debit_e4 - l.credit_e4) AS amount_e4
            FROM party_ledger l
           WHERE l.party_kind = 0
             AND l.entry_type = ?2
             AND l.document_uid IS NOT NULL
           GROUP BY l.document_uid
        )
        SELECT COALESCE(t.customer_uid, p.customer_uid),
               COALESCE(t.sale_uid, p.sale_uid),
               COALESCE(t.business_number, p.business_number),
               COALESCE(t.amount_e4, 0),
               COALESCE(p.amount_e4, 0),
               CASE WHEN t.sale_uid IS NULL THEN 2
                    WHEN p.sale_uid IS NULL THEN 1
                    ELSE 3 END
          FROM credit_tender t
          LEFT JOIN posted p ON p.sale_uid = t.sale_uid
         WHERE p.sale_uid IS NULL OR p.amount_e4 <> t.amount_e4
        UNION ALL
        SELECT p.customer_uid, p.sale_uid, p.business_number, 0, p.amount_e4, 2
          FROM posted p
          LEFT JOIN credit_tender t ON t.sale_uid = p.sale_uid
         WHERE t.sale_uid IS NULL
         ORDER BY 2;
        """;

    /// <summary>
    /// Two scalar subqueries always yield exactly one row, even on empty tables, where both counts
    /// are zero.
    /// </summary>
    private const string CountsSql = """
        SELECT (SELECT COUNT(*) FROM customer),
               (SELECT COUNT(*) FROM party_ledger WHERE party_kind = 0);
        """;

    private readonly DatastoreWriter _writer;
    private readonly Currency _currency;

    public SqliteKhataIntegrity(DatastoreWriter writer, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(writer);
        _writer = writer;
        _currency = currency;
    }

    public KhataIntegrityReport Run(KhataCheckTrigger trigger) =>
        _writer.ReadInBackground(connection =>
        {
            var findings = new List<KhataFinding>();
            // The using block disposes this statement before the counts statement is prepared on
            // the same handle.
            using (var statement = SqliteCall.PrepareForRead(connection.Handle, Sql))
            {
                // Binding rather than formatting keeps the condition on the typed enum; the
                // literal side must never become something the caller could reach as input.
                SQLitePCL.raw.sqlite3_bind_int(statement, 1, (int)PaymentBehaviourClass.CreditOnAccount);
                SQLitePCL.raw.sqlite3_bind_int(statement, 2, (int)LedgerEntryType.CreditSale);

                while (SqliteCall.Step(statement, connection.Handle))
                {
                    // Column order must follow the SELECT: customer, sale, number, then the
                    // discrepancy kind from column 5, then the tendered amount (column 3) before
                    // the posted amount (column 4).
                    findings.Add(new KhataFinding(
                        Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 0)),
                        Uuid7Storage.FromBytes(SQLitePCL.raw.sqlite3_column_blob(statement, 1)),
                        SQLitePCL.raw.sqlite3_column_text(statement, 2).utf8_to_string(),
                        (KhataDiscrepancy)SQLitePCL.raw.sqlite3_column_int(statement, 5),
                        Money.FromScaledUnits(
                            SQLitePCL.raw.sqlite3_column_int64(statement, 3), _currency),
                        Money.FromScaledUnits(
                            SQLitePCL.raw.sqlite3_column_int64(statement, 4), _currency)));
                }
            }

            using var counts = SqliteCall.PrepareForRead(connection.Handle, CountsSql);
            var customers = 0;
            var entries = 0;
            // If no row comes back, both totals stay at zero instead of the call failing.
            if (SqliteCall.Step(counts, connection.Handle))
            {
                customers = SQLitePCL.raw.sqlite3_column_int(counts, 0);
                entries = SQLitePCL.raw.sqlite3_column_int(counts, 1);
            }

            return new KhataIntegrityReport(trigger, customers, entries, findings);
        });
}
