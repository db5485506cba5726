using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

public sealed partial class ProductEntryRouter
{
    /// <summary>Wires the variant reading and the counter-stock reader behind the variant group's own cashier flow.</summary>
    public void UseVariants(IVariantStore variants, Inventory.CounterStockReader counterStock)
    {
        ArgumentNullException.ThrowIfNull(variants);
        ArgumentNullException.ThrowIfNull(counterStock);
        this.variants = variants;
        this.counterStock = counterStock;
    }

    /// <summary>The variant group's own screen entry — one click on the parent opens the chooser, never a picker first.</summary>
    private ProductEntryOutcome OfferVariants(Product parent, string? scannedCode, decimal multiplier, bool quantityGiven)
    {
        // A parent with no sellable variants is refused before anything is held.
        IReadOnlyList<Product> sellable = products.VariantsOf(parent.Uid, includeArchived: false);
        if (sellable.Count == 0)
        {
            held = null;
            PricingRefusal = LinePricingVerdict.NoSellableVariant;
            return ProductEntryOutcome.Unresolved;
        }

        // Held only after the "nothing to choose" return above, so that refusal never strands a stale 'held'.
        held = new HeldResolution(parent, null, scannedCode, multiplier, quantityGiven);
        PendingVariant = new PendingVariantChoice(parent.Name, Order(parent.Uid, sellable));
        return ProductEntryOutcome.AwaitingInput;
    }

    /// <summary>The variants ordered by their coordinates — axis position first, then value position and name — each with its counter stock.</summary>
    private List<VariantChoice> Order(Guid parentUid, IReadOnlyList<Product> sellable)
    {
        // Archived attributes are included, so a variant on an archived attribute still sorts by
        // its saved position.
        IReadOnlyDictionary<Guid, IReadOnlyList<VariantCoordinate>> coordinates = variants!.CoordinatesUnder(parentUid);

        Dictionary<Guid, int> axisOrder = [];
        foreach (ProductAttribute axis in variants!.Attributes(includeArchived: true))
        {
            axisOrder[axis.Uid] = axis.DisplayOrder;
        }

        HashSet<Guid> axesUsed = [];
        foreach (IReadOnlyList<VariantCoordinate> own in coordinates.Values)
        {
            foreach (VariantCoordinate coordinate in own)
            {
                // Collects only the attributes that appear among the coordinates, so values are
                // read once for each of them.
                axesUsed.Add(coordinate.AttributeUid);
            }
        }

        // One read per axis that any sellable product carries — archived included, since a variant's own
        // value may already be archived (its position still drives the order).
        Dictionary<Guid, (int Order, string Name)> valueMeta = [];
        foreach (Guid axisUid in axesUsed)
        {
            foreach (ProductAttributeValue value in variants!.Values(axisUid, includeArchived: true))
            {
                valueMeta[value.Uid] = (value.DisplayOrder, value.Name);
            }
        }

        List<(Product Product, List<(int AxisOrder, Guid AxisUid, int ValueOrder, string ValueName)> Sort)> ranked = [];
        foreach (Product product in sellable)
        {
            List<(int, Guid, int, string)> parts = [];
            if (coordinates.TryGetValue(product.Uid, out IReadOnlyList<VariantCoordinate>? mine))
            {
                foreach (VariantCoordinate coordinate in mine)
                {
                    // An unknown value or attribute sorts last, with int.MaxValue, and shows an
                    // empty name.
                    int valueOrder = valueMeta.TryGetValue(coordinate.ValueUid, out (int Order, string Name) meta)
                        ? meta.Order
                        : int.MaxValue;
                    parts.Add((
                        axisOrder.TryGetValue(coordinate.AttributeUid, out int order) ? order : int.MaxValue,
                        coordinate.AttributeUid,
                        valueOrder,
                        meta.Name ?? string.Empty));
                }

                // Each variant's parts are ordered by attribute position, then by attribute uid,
                // so two variants compare their attributes in the same order.
                parts.Sort((left, right) =>
                {
                    int axis = left.Item1.CompareTo(right.Item1);
                    return axis != 0 ? axis : left.Item2.CompareTo(right.Item2);
                });
            }

            ranked.Add((product, parts));
        }

        // Variants are sorted by value position, then by value name, attribute by attribute.
        ranked.Sort((left, right) => CompareCoordinates(left.Sort, right.Sort));

        // One stock read for every variant.
        IReadOnlyDictionary<Guid, Inventory.CounterStock> counter = counterStock!.Read(
            [.. ranked.Select(row => row.Product)]);
        List<VariantChoice> choices = [];
        foreach ((Product product, List<(int AxisOrder, Guid AxisUid, int ValueOrder, string ValueName)> sort) in ranked)
        {
            bool counted = counter.TryGetValue(product.Uid, out Inventory.CounterStock figures);
            choices.Add(new VariantChoice(
                product.Uid,
                [.. sort.Select(part => part.ValueName)],
                product.RetailPrice,
                counted ? figures.Available : null,
                counted ? figures.Condition : null));
        }

        return choices;
    }

    /// <summary>Compares two sort keys part by part, by value position then by value name — a shorter key sorts first once the shared parts tie.</summary>
    private static int CompareCoordinates(
        List<(int AxisOrder, Guid AxisUid, int ValueOrder, string ValueName)> left,
        List<(int AxisOrder, Guid AxisUid, int ValueOrder, string ValueName)> right)
    {
        // Example: (S) against (S, Red) ties on S, so the shorter key sorts first.
        int shared = Math.Min(left.Count, right.Count);
        for (int index = 0; index < shared; index++)
        {
            int position = left[index].ValueOrder.CompareTo(right[index].ValueOrder);
            if (position != 0)
            {
                return position;
            }

            // The name tie-break is ordinal, so case and culture do not reorder the list.
            int value = string.CompareOrdinal(left[index].ValueName, right[index].ValueName);
            if (value != 0)
            {
                return value;
            }
        }

        // When every shared part ties, the shorter key sorts first.
        return left.Count.CompareTo(right.Count);
    }

    /// <summary>The cashier's own pick inside the variant chooser — proceeds with the scanned code and the multiplier already held against the parent.</summary>
    private ProductEntryOutcome PickVariant(Guid productUid)
    {
        if (held is not { } resolution || PendingVariant is not { } offer)
        {
            return ProductEntryOutcome.Ignored;
        }

        // The pick must be one the chooser offered, and the product must still be found; otherwise
        // the chooser stays open.
        if (!offer.Choices.Any(choice => choice.ProductUid == productUid) ||
            products.Find(productUid) is not { } product)
        {
            return ProductEntryOutcome.Unresolved;
        }

        string? code = resolution.Code;
        // The parent's hold is closed before Commit, which may open a new hold for the variant's
        // own prompt.
        held = null;
        PendingVariant = null;

        UserActor actor = actors.BeginActionAs();
        // The variant is priced with the multiplier and quantity flag held from the parent's scan.
        return Commit(actor, product, PriceFor(product, resolution.Multiplier), code,
            resolution.QuantityGiven, resolution.Multiplier);
    }
}
