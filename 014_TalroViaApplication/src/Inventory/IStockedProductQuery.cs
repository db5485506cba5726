using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The one lookup the inventory write path makes: "what stock-keeping nature
/// is this product?"
///
/// THREE predecessors asked that question and disagreed on the ANSWER, not just
/// on how it was asked. None is deleted — each is a deliberate single-value
/// lookup — but every new consumer takes this interface rather than adding a
/// fourth.
///
/// <list type="table">
/// <listheader><term>Predecessor</term><description>The gap it leaves open</description></listheader>
/// <item>
///   <term><c>IProductTypeLookup</c></term>
///   <description>Left a <c>Consumable</c> product's movements without the
///   consignment fields for BOTH batch and expiry — an expiry capture or sale
///   on a consumable was recorded without its expiry.</description>
/// </item>
/// <item>
///   <term><c>IBarcodeLookup.FindProductType</c></term>
///   <description>Asks only "what type is this?" — no batch/expiry flags, so a
///   receipt keyed by Uid still had to be dropped for consignment capture
///   (AddByUidAsync now reaches this shape; this is the future migration
///   target).</description>
/// </item>
/// <item>
///   <term>The bulk legacy fallback</term>
///   <description>Only sees legacy products, so every one of them is a
///   <c>Simple</c> stub — the consignment gap reappears as soon as the SP read
///   misses.</description>
/// </item>
/// </list>
///
/// This interface carries the WHOLE answer and is the one every future consumer
/// should migrate to.
/// </summary>
public interface IStockedProductQuery
{
    /// <summary>
    /// The product's stock-keeping nature, or <c>null</c> when there is no such
    /// product.
    /// </summary>
    StockedProduct? Find(Guid productUid);

    /// <summary>
    /// Bulk lookup, mapped back to the requested uids
    /// so a caller asking about ten products in one screen refresh makes
    /// one request, not ten.
    /// </summary>
    IReadOnlyDictionary<Guid, StockedProduct> FindMany(
        IReadOnlyList<Guid> productUids)
    {
        // A null list throws rather than reading as an empty lookup; an empty list returns an
        // empty dictionary.
        ArgumentNullException.ThrowIfNull(productUids);

        // A uid with no product is left out rather than mapped to a default, so callers must test
        // for the key.
        var found = new Dictionary<Guid, StockedProduct>();
        foreach (var uid in productUids)
        {
            // This default still calls Find once per uid; only an implementation that overrides
            // FindMany turns the batch into one request.
            if (Find(uid) is { } product)
            {
                // Indexer assignment, not Add, so a uid listed twice is looked up twice and kept
                // once instead of throwing.
                found[uid] = product;
            }
        }
        return found;
    }
}
