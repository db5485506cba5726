using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkCreate
{
    /// <summary>
    /// A device type as the device-type column writes it — the sheet's word for what the
    /// importer reads as an enum ("phone", "tablet", "networking", and the rest), shown in the
    /// column's picker in this order.
    /// </summary>
    [EditionFeature(Feature.InterchangeBulkCreate)]
    public static class BulkCreateDeviceTypes
    {
        /// <summary>
        /// The list order is the picker's order; each type appears once, so WordOf's first match is
        /// its only match.
        /// </summary>
        public static IReadOnlyList<(DeviceType Type, string Word)> All { get; } =
        [
            (DeviceType.Phone, "phone"),
            (DeviceType.Tablet, "tablet"),
            (DeviceType.Laptop, "laptop"),
            (DeviceType.Earbuds, "earbuds"),
            (DeviceType.Headphones, "headphones"),
            (DeviceType.Appliance, "appliance"),
            (DeviceType.Networking, "networking"),
            (DeviceType.OtherElectronics, "other_electronics"),
        ];

        /// <summary>
        /// A linear scan over eight entries; a type not listed maps to the empty word.
        /// </summary>
        public static string WordOf(DeviceType type)
        {
            foreach (var entry in All)
            {
                if (entry.Type == type) return entry.Word;
            }
            return string.Empty;   // an unknown type blanks the cell, not leaves stale text
        }

        /// <summary>
        /// The device-type word a typed value resolves to, or null when the cell is blank.
        /// </summary>
        public static string? WordFor(string? text) =>
            string.IsNullOrWhiteSpace(text) ? null : ProductImportVocabulary.DeviceTypeMeaning(ProductImportVocabulary.Compact(text.Trim()));
    }

    /// <summary>
    /// One existing product for the lookup a sheet reads ahead of the commit: its uid for the
    /// edit, and the price and stock the plan writes against — everything an edited row carries
    /// from the store rather than from the operator.
    /// </summary>
    /// <param name="Uid">The product's uid.</param>
    /// <param name="Name">Its name.</param>
    /// <param name="Sku">Its sku, for a sheet that needs it.</param>
    /// <param name="Price">Its selling price, the rate a pack is priced against and its factor multiplies; null when the store gave none.</param>
    /// <param name="Stock">Its available count in hand; null when the store did not give one.</param>
    /// <param name="IsOption">Whether it is a variant of a parent.</param>
    [EditionFeature(Feature.InterchangeBulkCreate)]
    public sealed record BulkCreateExistingProduct(Guid Uid, string Name, string? Sku, decimal? Price, decimal? Stock, bool IsOption);

    /// <summary>
    /// Lookup against a product store: the edit is only for an active product the business already has, so
    /// a uid that names none yields nothing for it; the
    /// stock is the counter's available balance when the lookup asks for it and the counter was
    /// attached.
    /// </summary>
    [EditionFeature(Feature.InterchangeBulkCreate)]
    public sealed class ProductStoreBulkCreateShopProducts : IBulkCreateShopProducts
    {
        // bounds how many uids one read resolves, so a render naming a few thousand existing
        // products does not hold the whole join in memory at once
        private const int Chunk = 400;

        private readonly TalroVia.Application.Catalog.IProductStore _products;
        private readonly TalroVia.Application.Inventory.CounterStockReader? _stock;

        public ProductStoreBulkCreateShopProducts(TalroVia.Application.Catalog.IProductStore products,
            TalroVia.Application.Inventory.CounterStockReader? stock = null)
        {
            System.ArgumentNullException.ThrowIfNull(products);
            _products = products;
            _stock = stock;
        }

        public IReadOnlyList<BulkCreateExistingProduct> Read(IReadOnlyList<Guid> uids, bool withStock)
        {
            System.ArgumentNullException.ThrowIfNull(uids);
            var found = new List<BulkCreateExistingProduct>();
            // Walks the uids in slices of Chunk: 1000 uids make reads of 400, 400 and 200. Output
            // follows the store's order within each slice, not necessarily the input order, and
            // duplicate uids are passed through to the store as given.
            for (var start = 0; start < uids.Count; start += Chunk)
            {
                // Skip on a non-indexed list restarts from the front each slice; the copy also
                // fixes the batch before it is handed to the store.
                var batch = uids.Skip(start).Take(Chunk).ToArray();
                // only an active product is editable, so an archived one yields nothing here
                var products = _products.FindMany(batch).Where(product => product.State == ProductState.Active).ToList();
                // The stock read is skipped when stock was not asked for, no counter was attached,
                // or nothing active was found; an empty map then makes every Stock null instead of
                // zero.
                var stock = withStock && _stock is not null && products.Count > 0
                    ? _stock.Read(products)
                    : new Dictionary<Guid, TalroVia.Application.Inventory.CounterStock>();
                foreach (var product in products)
                {
                    found.Add(new BulkCreateExistingProduct(
                        product.Uid,
                        product.Name,
                        product.Sku,
                        product.RetailPrice?.ToDecimal(),
                        stock.TryGetValue(product.Uid, out var count) ? count.Available.ToDecimal() : null,
                        product.IsVariant));
                }
            }
            return found;
        }
    }

    /// <summary>
    /// What one commit read back of the existing products: the products it found by row, and whether
    /// the store could not be reached.
    /// </summary>
    [EditionFeature(Feature.InterchangeBulkCreate)]
    public sealed record BulkCreateNearResult(IReadOnlyDictionary<int, BulkCreateExistingProduct> Matches, bool Unavailable)
    {
        /// <summary>
        /// An empty result that is not marked unavailable: no matches because nothing was looked
        /// up, distinct from a store that failed.
        /// </summary>
        public static BulkCreateNearResult None { get; } = new BulkCreateNearResult(
            new Dictionary<int, BulkCreateExistingProduct>(), false);
    }
}
