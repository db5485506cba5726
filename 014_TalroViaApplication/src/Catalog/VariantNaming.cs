/*
 * Builds a variant's display name, value codes and SKU, all in one attribute order. AttributeOrder
 * gives each attribute's rank, and Ordered applies it to a variant's coordinates. CodesOf, NameOf
 * and the SKU helpers all rely on that shared order. The SKU helpers take a caller-held set so
 * that SKUs handed out earlier in the same batch are not reused.
 */
using System.Globalization;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>The attribute order is the variant's canonical order: it orders the name, the name's SKU and the SKUs.</summary>
[EditionFeature(Feature.ProductVariants)]
internal static class VariantNaming
{
  private const int SkuAttempts = 10_000;

  /// <summary>
  /// Archived attributes are included so that older variants still sort by their rank.
  /// </summary>
  internal static Dictionary<Guid, int> AttributeOrder(IVariantStore variants)
  {
    return variants.Attributes(includeArchived: true).ToDictionary(each => each.Uid, each => each.DisplayOrder);
  }

  internal static IEnumerable<VariantCoordinate> Ordered(IReadOnlyList<VariantCoordinate> tuple, IReadOnlyDictionary<Guid, int> order)
  {
    // Attributes with no rank sort last, and ties are broken by attribute Guid, so the same tuple
    // always yields the same sequence.
    return tuple
      .OrderBy(each => order.TryGetValue(each.AttributeUid, out int rank) ? rank : int.MaxValue)
      .ThenBy(each => each.AttributeUid);
  }

  internal static IReadOnlyList<string> CodesOf(IVariantStore variants, IReadOnlyList<VariantCoordinate> tuple, IReadOnlyDictionary<Guid, int> order)
  {
    List<string> codes = [];
    // A value that is not found gives an empty code rather than being dropped, so every coordinate
    // keeps its position.
    codes.AddRange(Ordered(tuple, order).Select(each => variants.FindValue(each.ValueUid)?.Code ?? string.Empty));
    return [.. codes];
  }

  internal static string NameOf(IVariantStore variants, string parentName, IReadOnlyList<VariantCoordinate> tuple, IReadOnlyDictionary<Guid, int> order)
  {
    IEnumerable<string> words = Ordered(tuple, order)
      .Select(each => variants.FindValue(each.ValueUid)?.Name ?? string.Empty)
      .Where(each => each.Length > 0);
    // Empty value names are skipped. Trim drops the leading space when parentName is empty; for
    // example, "Shirt" with Red and Large gives "Shirt Red Large".
    return string.Join(' ', [parentName, .. words]).Trim();
  }

  internal static string FreeSku(IProductStore products, string wanted, HashSet<string> inBatch)
  {
    string candidate = wanted;
    // Tries wanted, then wanted-2, wanted-3 and so on, up to wanted-10000.
    for (int n = 2; n <= SkuAttempts && (inBatch.Contains(candidate) || products.FindBySku(candidate) is not null); n++)
    {
      candidate = string.Create(CultureInfo.InvariantCulture, $"{wanted}-{n}");
    }
    inBatch.Add(candidate);
    return candidate;
  }

  internal static string? TryFreeSku(IProductStore products, string wanted, HashSet<string> inBatch, IReadOnlySet<string>? reserved)
  {
    string candidate = wanted;
    for (int n = 1; n <= SkuAttempts; n++)
    {
      // A candidate must be free in the batch, in reserved, and in the product store.
      if (!inBatch.Contains(candidate) && (reserved is null || !reserved.Contains(candidate)) && products.FindBySku(candidate) is null)
      {
        inBatch.Add(candidate);
        return candidate;
      }
      candidate = string.Create(CultureInfo.InvariantCulture, $"{wanted}-{n + 1}");
    }
    // Returns null once all 10,000 candidates are taken.
    return null;
  }
}
