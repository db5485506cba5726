using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Observed record counts. Each figure is independently nullable: a failed
/// or budget-exhausted probe of one table does not blank the other two.
/// </summary>
public sealed record RecordCounts(long? Products, long? Customers, long? Sales)
{
    public static RecordCounts None { get; } = new(null, null, null);
}

/// <summary>
/// Each table is counted on its own, so one table's failure affects only its own figure.
/// </summary>
public sealed class RecordCountStore : IRecordCounts
{
    // Exact COUNT(*) on purpose rather than an estimate: the figures exist
    // to report the truth.
    private const string ProductCountSql = "SELECT count(*) FROM product;";
    private const string CustomerCountSql = "SELECT count(*) FROM customer;";
    private const string SaleCountSql = "SELECT count(*) FROM sale;";

    private readonly DatastoreReader reader;

    public RecordCountStore(DatastoreReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        this.reader = reader;
    }

    /// <summary>
    /// Counts each table under its own bounded read, so a figure that ran
    /// out of budget or hit a transient condition quietly degrades to
    /// <c>null</c> for that one table instead of sinking the whole
    /// reading.
    /// </summary>
    public RecordCounts Count(TimeSpan? maximumDuration = null) => new(
        CountOne(ProductCountSql, maximumDuration),
        CountOne(CustomerCountSql, maximumDuration),
        CountOne(SaleCountSql, maximumDuration));

    private long? CountOne(string sql, TimeSpan? maximumDuration)
    {
        try
        {
            // Each count is a separate read with its own time budget. The three figures may
            // therefore come from different moments.
            return reader.Read(connection => SqliteCall.ScalarInteger(connection.Handle, sql), maximumDuration);
        }
        catch (ReadTransactionExpiredException)
        {
            // A transient per-table miss reads to an operator as the absent
            // figure it is.
            return null;
        }
        catch (SqliteOperationException)
        {
            // A SQLite failure on one table gives null for that table only, the same as an expired
            // read.
            return null;
        }
    }
}
