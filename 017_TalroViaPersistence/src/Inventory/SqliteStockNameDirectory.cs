/*
 * Looks up display facts for stock drill-downs in batches: document numbers and notes, user
 * display names, location names, and product names and SKUs, supplier names. Each public method
 * removes duplicate ids and passes a SQL builder and a row reader to ReadKeyed. ReadKeyed splits
 * the ids into chunks, binds them as numbered parameters inside one writer read, and gathers the
 * rows into a dictionary keyed by uid. Ids with no matching row are left out of the result. Text
 * and UserDisplay are also used by the adjustment list reader.
 */
using TalroVia.Application.Inventory;
using TalroVia.Domain.Inventory;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>Batch name reads for the stock drill-downs. One query per source kind, because the documents live in
/// different tables, and per chunk of ids; none per panel. Users show their display name, else their full name,
/// else their username.</summary>
public sealed class SqliteStockNameDirectory(DatastoreWriter writer) : IStockNameDirectory
{
    /// <summary>
    /// Upper bound on parameters bound per query; for example, 1,200 ids run as slices of 500, 500
    /// and 200, which is three queries.
    /// </summary>
    private const int Chunk = 500;

    private readonly DatastoreWriter writer = writer ?? throw new ArgumentNullException(nameof(writer));

    // Each source kind names the table it reads, the column holding its label and the column holding its note.
    // Purchase sources read receipts, bills and their voids; a void carries its reason as the note.
    private static readonly Dictionary<StockSourceType, (string From, string Key, string Note)> DocumentTables = new()
    {
        [StockSourceType.PurchaseReceipt] = ("(SELECT uid, document_number, '' AS note FROM goods_receipt\n UNION ALL SELECT uid, document_number, '' FROM purchase_bill\n UNION ALL SELECT uid, receipt_number, reason FROM goods_receipt_void\n UNION ALL SELECT uid, bill_number, reason FROM purchase_bill_void)", "document_number", "note"),
        [StockSourceType.Sale] = ("sale", "business_number", "''"),
        [StockSourceType.SaleReturn] = ("return_document", "business_number", "''"),
        [StockSourceType.PurchaseReturn] = ("purchase_return", "document_number", "''"),
        [StockSourceType.Transfer] = ("transfer_document", "document_number", "''"),
        [StockSourceType.Adjustment] = ("adjustment_document", "document_number", "note"),
        [StockSourceType.Count] = ("stock_count", "document_number", "''"),
    };

    /// <summary>
    /// Builds one query per document source type, because each type reads its own table or union
    /// from DocumentTables, and repeats it per chunk of uids.
    /// </summary>
    public IReadOnlyDictionary<Guid, StockDocumentFacts> Documents(IReadOnlyCollection<StockDocumentRef> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        var result = new Dictionary<Guid, StockDocumentFacts>();
        foreach (var group in documents.GroupBy(document => document.Type))
        {
            // Source types with no entry in DocumentTables are skipped, so their refs get no facts
            // in the result.
            if (!DocumentTables.TryGetValue(group.Key, out var shape)) continue;
            var uids = new List<Guid>();
            // Distinct keeps each uid to one bound parameter per query.
            uids.AddRange(group.Select(document => document.Uid).Distinct());
            // Entries are written by assignment, so a uid returned under two source types keeps
            // the value from the group read last.
            foreach (var pair in ReadKeyed(uids,
                placeholders => $"SELECT uid, {shape.Key}, {shape.Note} FROM {shape.From} WHERE uid IN ({placeholders});",
                statement => new StockDocumentFacts(Text(statement, 1), Text(statement, 2))))
                result[pair.Key] = pair.Value;
        }
        return result;
    }

    /// <summary>`display_name`, else `full_name`, else `username`.</summary>
    internal static string UserDisplay(string alias) =>
        $"CASE WHEN {alias}.display_name <> '' THEN {alias}.display_name WHEN {alias}.full_name <> '' THEN {alias}.full_name ELSE {alias}.username END";

    public IReadOnlyDictionary<Guid, string> Users(IReadOnlyCollection<Guid> users)
    {
        ArgumentNullException.ThrowIfNull(users);
        // The alias holds the CASE expression only; the table alias "u" must match the FROM clause
        // below.
        var alias = UserDisplay("u");
        var uids = new List<Guid>();
        uids.AddRange(users.Distinct());
        return ReadKeyed(uids,
            placeholders => $"SELECT u.uid, {alias} FROM app_user u WHERE u.uid IN ({placeholders});",
            statement => Text(statement, 1));
    }

    public IReadOnlyDictionary<Guid, string> Locations(IReadOnlyCollection<Guid> locations)
    {
        ArgumentNullException.ThrowIfNull(locations);
        var uids = new List<Guid>();
        uids.AddRange(locations.Distinct());
        return ReadKeyed(uids,
            placeholders => $"SELECT uid, name FROM location WHERE uid IN ({placeholders});",
            statement => Text(statement, 1));
    }

    public IReadOnlyDictionary<Guid, StockProductName> Products(IReadOnlyCollection<Guid> products)
    {
        ArgumentNullException.ThrowIfNull(products);
        var uids = new List<Guid>();
        uids.AddRange(products.Distinct());
        return ReadKeyed(uids,
            placeholders => $"SELECT uid, name, sku FROM product WHERE uid IN ({placeholders});",
            statement => new StockProductName(Text(statement, 1), Text(statement, 2)));
    }

    public IReadOnlyDictionary<Guid, string> Suppliers(IReadOnlyCollection<Guid> suppliers)
    {
        ArgumentNullException.ThrowIfNull(suppliers);
        var uids = new List<Guid>();
        uids.AddRange(suppliers.Distinct());
        return ReadKeyed(uids,
            placeholders => $"SELECT uid, name FROM supplier WHERE uid IN ({placeholders});",
            statement => Text(statement, 1));
    }

    /// <summary>
    /// A NULL column reads as an empty string, so a missing note, SKU or name never comes back as
    /// null.
    /// </summary>
    internal static string Text(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL
            ? string.Empty
            : raw.sqlite3_column_text(statement, index).utf8_to_string()!;

    /// <summary>
    /// The sql callback receives the placeholder list for one slice and must return a query whose
    /// first column is the uid, because each row is keyed by reading column 0.
    /// </summary>
    private Dictionary<Guid, TValue> ReadKeyed<TValue>(IReadOnlyList<Guid> uids,
        Func<string, string> sql, Func<sqlite3_stmt, TValue> read)
    {
        var found = new Dictionary<Guid, TValue>();
        // An empty id list returns at once without opening a read.
        if (uids.Count == 0) return found;
        writer.Read(connection =>
        {
            for (var offset = 0; offset < uids.Count; offset += Chunk)
            {
                var slice = uids.Skip(offset).Take(Chunk).ToArray();
                // Placeholders restart at ?1 for every slice, matching the bind at index + 1; a
                // slice of three gives "?1,?2,?3".
                var placeholders = string.Join(",", Enumerable.Range(1, slice.Length).Select(index => $"?{index}"));
                foreach (var (uid, value) in CatalogRead.Many(connection, sql(placeholders),
                    statement =>
                    {
                        for (var index = 0; index < slice.Length; index++)
                            SecurityRowStamp.BindUid(statement, index + 1, slice[index]);
                    },
                    statement => (InventoryRead.Uid(statement, 0), read(statement))))
                    found[uid] = value;
            }
            // The value returned here only satisfies writer.Read; the results are gathered in
            // found.
            return true;
        });
        return found;
    }
}
