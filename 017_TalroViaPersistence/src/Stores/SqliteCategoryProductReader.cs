using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The products a category holds, read for the categories page's move-then-archive step: every
/// product row naming the category, variants included, in a stable order.
/// </summary>
public sealed class SqliteCategoryProductReader
{
    private readonly DatastoreWriter writer;

    public SqliteCategoryProductReader(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>The uids of the products in <paramref name="categoryUid"/>; empty when it holds none.</summary>
    public IReadOnlyList<Guid> ProductsToMoveFrom(Guid categoryUid) => writer.Read(connection => CatalogRead.Many(connection,
        "SELECT uid FROM product WHERE category_uid = ?1 ORDER BY uid;",
        statement => SecurityRowStamp.BindUid(statement, 1, categoryUid),
        statement => CatalogRead.NullableUid(statement, 0) ?? Guid.Empty));
}
