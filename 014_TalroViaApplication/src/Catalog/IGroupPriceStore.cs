using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>The customer groups' price books: the set prices, the products they apply to, and their tallies.</summary>
[EditionFeature(Feature.GroupPricing)]
public interface IGroupPriceStore
{
    /// <summary>
    /// Judges every write with <paramref name="refuse"/> and, when none is refused, writes them all
    /// in one transaction; a null price clears the group's price. Rows already at the asked price
    /// come back unwritten.
    /// </summary>
    GroupPriceWriteResult Write(
        Guid groupUid,
        IReadOnlyList<GroupPriceWrite> writes,
        Guid userUid,
        Func<GroupPriceProduct, Money, GroupPriceRefusalReason?> refuse);

    /// <summary>Each group's count of set prices and when the last was laid.</summary>
    IReadOnlyList<GroupPriceTally> Tallies();

    /// <summary>Every priced product with its retail, its floor and the groups already carrying a set price on it.</summary>
    IReadOnlyList<GroupPriceFloorProduct> FloorProducts();

    /// <summary>The group's percentage and the rows of the requested products, in one read.</summary>
    GroupPriceSheet Read(Guid groupUid, IReadOnlyCollection<Guid> productUids);

    /// <summary>One page of the group's product rows matching the search and filter, and how many match in all.</summary>
    (IReadOnlyList<GroupPriceProduct> Page, int FilteredCount) Page(
        Guid groupUid,
        string search,
        GroupPriceFilter filter,
        int limit,
        int offset,
        IReadOnlyCollection<Guid>? categoryUids,
        Guid? brandUid);
}
