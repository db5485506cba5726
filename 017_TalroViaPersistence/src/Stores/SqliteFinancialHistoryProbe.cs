using TalroVia.Application.Onboarding;
using TalroVia.Persistence.Engine;
using SQLitePCL;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Setup-time financial-history probe backed by active datastore writer.
/// </summary>
public sealed class SqliteFinancialHistoryProbe : IBusinessHistoryProbe
{
    private readonly DatastoreWriter writer;

    /// <summary>
    /// Financial authority tables in take-dependency order.
    /// </summary>
    public static IReadOnlyList<string> FinancialTables { get; } =
    [
        "sale",
        "return_document",
        "void_record",
        "purchase_bill",
        "purchase_return",
        "supplier_payment",
        "expense",
        "cash_movement",
        "register_session",
        "party_ledger",
        "store_credit_entry",
        "financial_ledger",
        "stock_ledger",
    ];

    /// <summary>
    /// Builds one SELECT of OR-ed EXISTS checks, which yields 1 as soon as any listed table has a
    /// row and 0 when all are empty.
    /// </summary>
    private static readonly string Query =
        $"SELECT {string.Join(" OR ", FinancialTables.Select(table => $"EXISTS (SELECT 1 FROM {table})") )};";

    /// <summary>
    /// Creates the probe over the opened datastore writer.
    /// </summary>
    public SqliteFinancialHistoryProbe(DatastoreWriter writer) =>
        this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

    /// <inheritdoc />
    public bool HasFinalisedDocument() =>
        writer.Read(connection => CatalogRead.Count(connection, Query, _ => { })) == 1;
}
