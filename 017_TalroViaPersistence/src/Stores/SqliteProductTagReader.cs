/*
 * Looks up the tags of a set of products. Duplicate uids are dropped, and the rest are sent in
 * batches of at most 500 as numbered parameters of an IN query on product_tag. The rows are
 * grouped into one list per product. An empty request returns an empty dictionary without opening
 * a read.
 */
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Persistence.Engine;
using static SQLitePCL.raw;

namespace TalroVia.Persistence.Stores;

/// <summary>The tags of many products in one read of <c>product_tag</c>.</summary>
[EditionFeature(Feature.Products)]
public sealed class SqliteProductTagReader : IProductTagReader
{
    private readonly DatastoreWriter writer;

    public SqliteProductTagReader(DatastoreWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
    }

    /// <summary>Each asked-for product's tags in order; a product with none is left out.</summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<string>> TagsFor(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        var tags = new Dictionary<Guid, List<string>>();
        var wanted = productUids.Distinct().ToArray();
        if (wanted.Length > 0)
        {
            writer.Read(connection =>
            {
                // Batching keeps each statement at 500 bound parameters or fewer; 1,200 uids, for
                // example, run as three queries of 500, 500 and 200.
                foreach (var chunk in wanted.Chunk(500))
                {
                    foreach (var (uid, tag) in CatalogRead.Many(connection,
                        FormattableString.Invariant($"SELECT product_uid, tag FROM product_tag WHERE product_uid IN ({string.Join(", ", Enumerable.Range(1, chunk.Length).Select(index => FormattableString.Invariant($"?{index}")))}) ORDER BY product_uid, tag;"),
                        statement =>
                        {
                            // SQLite parameters are numbered from 1, so chunk[0] binds to ?1 and
                            // chunk[499] to ?500.
                            for (var index = 0; index < chunk.Length; index++) SecurityRowStamp.BindUid(statement, index + 1, chunk[index]);
                        },
                        statement => (Uuid7Storage.FromBytes(sqlite3_column_blob(statement, 0)), sqlite3_column_text(statement, 1).utf8_to_string())))
                    {
                        // Rows arrive sorted by product_uid and then tag, so each list fills in
                        // tag order. A product with no rows never gets an entry.
                        if (!tags.TryGetValue(uid, out var list))
                        {
                            tags[uid] = list = [];
                        }

                        list.Add(tag);
                    }
                }

                return 0;
            });
        }

        return tags.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value);
    }
}
