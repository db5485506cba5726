using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Shared column decoders and SQL builders for the inventory reads.
/// </summary>
/// <remarks>
/// Scoped to the inventory adapters: the decoding of uid columns, nullable uid columns, and the positional filter
/// composition that keeps a query argument unbound when its predicate is omitted.
/// </remarks>
internal static class InventoryRead
{
    /// <summary>Decodes a 16-byte BLOB column as a UUID7 value.</summary>
    /// <param name="statement">The statement positioned on a row.</param>
    /// <param name="index">The column index.</param>
    /// <returns>The decoded UUID7 value.</returns>
    internal static Guid Uid(sqlite3_stmt statement, int index) =>
        Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, index));

    /// <summary>Decodes a nullable BLOB column as a UUID7 value, or <c>null</c> for SQL NULL.</summary>
    /// <param name="statement">The statement positioned on a row.</param>
    /// <param name="index">The column index.</param>
    /// <returns>The decoded UUID7 value, or <c>null</c>.</returns>
    internal static Guid? OptionalUid(sqlite3_stmt statement, int index) =>
        raw.sqlite3_column_type(statement, index) == raw.SQLITE_NULL ? null : Uid(statement, index);

    /// <summary>
    /// Assembles a reader select statement, appending a <c>WHERE</c> clause only when the filter list is non-empty
    /// (the unbound-argument hazard of an empty <c>WHERE</c> otherwise).
    /// </summary>
    /// <param name="select">The select list and <c>FROM</c> clause.</param>
    /// <param name="predicates">One predicate per filter, each followed by its own positional parameter.</param>
    /// <param name="tail">Optional trailing ordering clause.</param>
    /// <returns>The composed SQL text.</returns>
    internal static string Compose(
        string select,
        IReadOnlyList<string> predicates,
        string tail)
    {
        // With no filters the statement carries no WHERE at all, which leaves no positional
        // parameter waiting to be bound.
        if (predicates.Count == 0)
        {
            return FormattableString.Invariant($"{select} {tail}");
        }

        // Each predicate is expected to end just before its operand, such as "col = ", because the
        // parameter text is appended straight onto it. The first filter takes ?1, the second ?2,
        // and so on, so filters should be bound in list order.
        var filters = predicates.Select((predicate, index) => FormattableString.Invariant($"{predicate}?{index + 1}"));
        // Filters are joined with AND, so every predicate must hold for a row to match.
        return FormattableString.Invariant($"{select} WHERE {string.Join(" AND ", filters)} {tail}");
    }
}
