using System.Runtime.CompilerServices;
using TalroVia.Application.Catalog;
using TalroVia.Core.Identity;
using TalroVia.Core.Quantities;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using SQLitePCL;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// The SQLite adapter for the variants holding's held-stock read.
/// </summary>
/// <remarks>
/// One EXISTS over the hierarchy and the stock ledger's materialised total, so the question costs no more than the sale
/// it guards and writes nothing.
/// </remarks>
public sealed class SqliteParentStockHeld : IParentStockHeld
{
    private readonly DatastoreWriter writer;

    /// <summary>Initialises the lookup.</summary>
    /// <param name="writer">The single-writer actor whose connection the read enlists in.</param>
    public SqliteParentStockHeld(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <inheritdoc />
    public bool Holds(Guid productUid) => HoldingAmong([productUid]).Contains(productUid);

    /// <inheritdoc />
    public bool BlocksSale(Guid productUid) => writer.Read(connection => BlocksSaleOn(connection, productUid));

    /// <inheritdoc />
    public IReadOnlySet<Guid> HoldingAmong(IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);

        // An empty batch issues no query rather than an IN of no values.
        return productUids.Count == 0 ? [] : writer.Read(connection => HoldingOn(connection, productUids));
    }

    /// <summary>
    /// Whether the sale of the product named in <paramref name="productUid"/> is blocked: the product it
    /// resolves to, its parent for a variant and itself otherwise, holds stock of its own while having variants.
    /// </summary>
    /// <remarks>
    /// Substituting the reference before the check is what lets one EXISTS name both sides of that rule: the question
    /// asked of a variant is asked of its parent, and the question asked of any other product is asked of itself. A
    /// uid that names no product resolves to itself and holds nothing.
    /// </remarks>
    /// <param name="connection">The connection of an enclosing read.</param>
    /// <param name="productUid">The product being sold.</param>
    /// <returns>Whether the resolved product has variants and holds stock of its own.</returns>
    internal static bool BlocksSaleOn(DatastoreConnection connection, Guid productUid)
    {
        ArgumentNullException.ThrowIfNull(connection);

        return CatalogRead.Many(
            connection,
            """
            SELECT 1
              FROM stock_position
             WHERE stock_position.product_uid = COALESCE((SELECT parent_uid FROM product WHERE uid = ?1), ?1)
               AND stock_position.total_qty_e6 > 0
               AND EXISTS (SELECT 1 FROM product WHERE product.parent_uid = stock_position.product_uid)
             LIMIT 1;
            """,
            statement => SecurityRowStamp.BindUid(statement, 1, productUid),
            _ => true).Count > 0;
    }

    /// <summary>
    /// The subset of the named products that have variants and hold stock of their own.
    /// </summary>
    /// <param name="connection">The connection of an enclosing read.</param>
    /// <param name="productUids">The products being checked.</param>
    /// <returns>The uids among those named that have variants and a positive stock position.</returns>
    internal static HashSet<Guid> HoldingOn(DatastoreConnection connection, IReadOnlyList<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(productUids);
        if (productUids.Count == 0)
        {
            return [];
        }

        // Unlike FindMany, this list is neither split into chunks nor deduplicated, so every uid
        // passed in takes its own placeholder.
        var placeholders = string.Join(",", Enumerable.Range(1, productUids.Count).Select(index => FormattableString.Invariant($"?{index}")));
        var sql = FormattableString.Invariant($"""
            SELECT stock_position.product_uid
              FROM stock_position
             WHERE stock_position.product_uid IN ({placeholders})
               AND stock_position.total_qty_e6 > 0
               AND EXISTS (SELECT 1 FROM product WHERE product.parent_uid = stock_position.product_uid)
             GROUP BY stock_position.product_uid;
            """);
        var held = CatalogRead.Many(
            connection,
            sql,
            statement =>
            {
                for (var index = 0; index < productUids.Count; index++)
                {
                    SecurityRowStamp.BindUid(statement, index + 1, productUids[index]);
                }
            },
            statement => Uuid7Storage.FromBytes(raw.sqlite3_column_blob(statement, 0)));

        var holding = new HashSet<Guid>();
        foreach (var productUid in held)
        {
            holding.Add(productUid);
        }

        return holding;
    }
}
