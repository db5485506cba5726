using System.Collections.Immutable;
using System.Collections.ObjectModel;
using TalroVia.Application.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Features.Variants;

/// <summary>Reads, for a batch of products, the parents among them together with their active variants and the <em>words</em> that tell the
/// variants apart. These are pure <see cref="IProductStore"/> and <see cref="IVariantStore"/> reads.
/// The words are the variant's coordinate values in the order of their attributes' <see cref="ProductAttribute.DisplayOrder"/>. A value that can no
/// longer be found gives no word. Variants are ordered by their coordinate values, then by name, then by uid, so the order never depends on how the
/// store returned the rows. Variants that are not active are only counted.
/// THROWS: nothing of its own; an unreadable store throws out of here.
/// </summary>
[EditionFeature(Feature.ProductVariants)]
public sealed class ParentVariantsReader : IParentVariantSource
{
    /// <summary>Orders two keys element by element; when one is a prefix of the other, the shorter comes first. A missing key counts as empty.</summary>
    private sealed class KeyComparer : System.Collections.Generic.IComparer<int[]>
    {
        /// <summary>The shared, stateless instance.</summary>
        public static readonly KeyComparer Instance = new();

        /// <summary>
        /// Nulls sort as empty keys, so a variant without coordinates comes before every variant
        /// that has some.
        /// </summary>
        public int Compare(int[]? x, int[]? y)
        {
            int[] left = x ?? [];
            int[] right = y ?? [];

            // Walks only the shared length; a difference there decides the order before length is
            // looked at, so [1, 5] sorts before [2].
            for (int index = 0; index < System.Math.Min(left.Length, right.Length); index++)
            {
                int order = left[index].CompareTo(right[index]);
                if (order != 0)
                {
                    return order;
                }
            }

            // Equal up to the shorter length: the shorter key comes first, so [3] sorts before [3,
            // 0].
            return left.Length.CompareTo(right.Length);
        }
    }

    private readonly IProductStore products;
    private readonly IVariantStore variants;

    /// <summary>Initialises a new instance of the <see cref="ParentVariantsReader"/> class.</summary>
    /// <param name="products">The product store.</param>
    /// <param name="variants">The variant store.</param>
    public ParentVariantsReader(IProductStore products, IVariantStore variants)
    {
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(variants);
        this.products = products;
        this.variants = variants;
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<Guid, ParentVariantSet> Read(IReadOnlyCollection<Guid> productUids)
    {
        ArgumentNullException.ThrowIfNull(productUids);
        var result = new Dictionary<Guid, ParentVariantSet>();
        // An empty batch returns an empty map without touching either store.
        if (productUids.Count == 0)
        {
            return result;
        }

        // Duplicates are dropped before the store calls, so a uid asked for twice is read once and
        // yields one entry.
        Guid[] requested = [.. productUids.Distinct()];
        IReadOnlySet<Guid> parents = products.ParentsAmong(requested);
        if (parents.Count == 0)
        {
            // No parents among the batch gives an empty map; uids that are not parents never get
            // an entry.
            return result;
        }

        Guid[] parentUids = [.. parents];
        IReadOnlyList<Product> variantRows = products.VariantsOfMany(parentUids);
        var activeVariants = new List<Product>();
        // Only active variants become rows; the unfiltered rows are kept in variantRows for the
        // retired count below.
        activeVariants.AddRange(variantRows.Where(static variant => variant.State == ProductState.Active));

        IReadOnlyList<Product> variantsSnapshot = new ReadOnlyCollection<Product>(activeVariants);
        IReadOnlyList<Product> parentProducts = products.FindMany(parentUids);
        // ToDictionary throws on a repeated uid, so this relies on FindMany returning each parent
        // at most once.
        var names = parentProducts.ToDictionary(static each => each.Uid, static each => each.Name);
        IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> coordinates = variants.CoordinatesUnderMany(parentUids);
        // Inactive attributes are read too, so a variant whose attribute was retired still keeps
        // its display order and words.
        var attributes = variants.Attributes(includeArchived: true).ToDictionary(static each => each.Uid);
        var values = new Dictionary<Guid, ProductAttributeValue>();
        // Values are loaded only for attributes some variant actually uses, one store call per
        // distinct attribute.
        foreach (Guid attributeUid in coordinates.Values.SelectMany(static each => each).Select(static each => each.AttributeUid).Distinct())
        {
            foreach (ProductAttributeValue value in variants.Values(attributeUid, includeArchived: true))
            {
                // Later rows overwrite earlier ones with the same uid, so a value seen under two
                // attributes is stored once.
                values[value.Uid] = value;
            }
        }

        foreach (Guid parent in parentUids)
        {
            // Order is value display order, then ordinal name, then uid, so ties never depend on
            // store row order.
            ParentVariant[] rows = [.. variantsSnapshot
                .Where(variant => variant.ParentUid == parent)
                .Select(variant => (variant, key: KeyOf(variant.Uid, coordinates, attributes, values)))
                .OrderBy(each => each.key, KeyComparer.Instance)
                .ThenBy(each => each.variant.Name, StringComparer.Ordinal)
                .ThenBy(each => each.variant.Uid)
                .Select(each => new ParentVariant(each.variant.Uid, each.variant.Name, each.variant.Sku, WordsOf(each.variant.Uid, coordinates, attributes, values)))];
            // Counts every non-active variant of this parent, whatever its state, from the
            // unfiltered rows.
            int retired = variantRows.Count(variant => variant.ParentUid == parent && variant.State is not ProductState.Active);
            // A parent missing from FindMany still gets a set, with an empty name.
            result[parent] = new ParentVariantSet(parent, names.GetValueOrDefault(parent, string.Empty), rows, retired);
        }

        return result;
    }

    /// <summary>One variant's coordinates ordered by their attribute's <see cref="ProductAttribute.DisplayOrder"/>, then by attribute uid; a coordinate
    /// whose attribute is unknown sorts last, as <c>int.MaxValue</c>.
    /// THROWS: nothing; a variant without coordinates yields none.</summary>
    /// <param name="variantUid">The variant.</param>
    /// <param name="coordinates">Every coordinate by variant.</param>
    /// <param name="attributes">Every attribute by its uid, for its <see cref="ProductAttribute.DisplayOrder"/>.</param>
    /// <returns>The variant's coordinates in attribute order.</returns>
    private static IEnumerable<VariantCoordinate> InAttributeOrder(
        Guid variantUid,
        IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> coordinates,
        Dictionary<Guid, ProductAttribute> attributes) =>
        coordinates.TryGetValue(variantUid, out IReadOnlyList<VariantCoordinate>? own)
            ? own.OrderBy(coordinate => attributes.TryGetValue(coordinate.AttributeUid, out ProductAttribute? attribute) ? attribute.DisplayOrder : int.MaxValue)
                .ThenBy(coordinate => coordinate.AttributeUid)
            : [];

    /// <summary>One variant's coordinate values in attribute order, as the words shown beside the parent's own name; unknown or empty values are left out.</summary>
    /// <param name="variantUid">The variant.</param>
    /// <param name="coordinates">Every coordinate by variant.</param>
    /// <param name="attributes">Every attribute by its uid, for its <see cref="ProductAttribute.DisplayOrder"/>.</param>
    /// <param name="values">Every value by its uid, for its <see cref="ProductAttributeValue.Name"/>.</param>
    /// <returns>The value names in attribute order.</returns>
    private static IReadOnlyList<string> WordsOf(
        Guid variantUid,
        IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> coordinates,
        Dictionary<Guid, ProductAttribute> attributes,
        Dictionary<Guid, ProductAttributeValue> values)
    {
        // A coordinate whose value is unknown or has an empty name gives no word, so a variant may
        // show fewer words than it has coordinates.
        var words = new List<string>();
        words.AddRange(
            InAttributeOrder(variantUid, coordinates, attributes).Select(coordinate => values.TryGetValue(coordinate.ValueUid, out ProductAttributeValue? value) ? value.Name : string.Empty)
                .Where(static name => name.Length > 0));
        return new ReadOnlyCollection<string>(words);
    }

    /// <summary>One variant's coordinate <see cref="ProductAttributeValue.DisplayOrder"/>s in its attribute order, used as its sort key.
    /// THROWS: nothing; a missing value sorts as <c>int.MaxValue</c>.</summary>
    /// <param name="variantUid">The variant.</param>
    /// <param name="coordinates">Every coordinate by variant.</param>
    /// <param name="attributes">Every attribute by its uid, for its <see cref="ProductAttribute.DisplayOrder"/>.</param>
    /// <param name="values">Every value by its uid, for its <see cref="ProductAttributeValue.DisplayOrder"/>.</param>
    /// <returns>The sort key.</returns>
    private static int[] KeyOf(
        Guid variantUid,
        IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> coordinates,
        Dictionary<Guid, ProductAttribute> attributes,
        Dictionary<Guid, ProductAttributeValue> values) =>
        [.. InAttributeOrder(variantUid, coordinates, attributes)
            .Select(coordinate => values.TryGetValue(coordinate.ValueUid, out ProductAttributeValue? value) ? value.DisplayOrder : int.MaxValue)];
}
