/*
 * For a page of products, looks up each variant's value names in attribute display order, with a
 * matching list of attribute labels. Coordinates are read once per distinct parent, and value
 * names once per attribute those coordinates use, rather than once per variant. Products without a
 * parent, and variants with no coordinates, get no entry in either dictionary.
 */
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The value names a page of variants spells, with the names of their attributes: one set-based call in place of one read per
/// variant. A variant none of this knows of is left out.
/// </summary>
[EditionFeature(Feature.ProductVariants)]
public sealed class VariantOptionWords(IVariantStore variants) : IVariantOptionWords
{
  private readonly IVariantStore variants = variants ?? throw new ArgumentNullException(nameof(variants));

  public Dictionary<Guid, IReadOnlyList<string>> WordsOf(IReadOnlyList<Product> page, out Dictionary<Guid, IReadOnlyList<string>> attributeNames)
  {
    Dictionary<Guid, IReadOnlyList<string>> hit = [];
    // The out dictionary is assigned first, so callers get an empty one even on the early return.
    attributeNames = [];
    Guid[] parents = [.. page.Where(each => each.ParentUid is not null).Select(each => each.ParentUid!.Value).Distinct()];
    if (parents.Length == 0)
    {
      return hit;
    }
    // Archived attributes and values are included so that older variants still resolve their
    // names.
    IReadOnlyList<ProductAttribute> attributes = variants.Attributes(includeArchived: true);
    Dictionary<Guid, int> attributeOrder = attributes.ToDictionary(each => each.Uid, each => each.DisplayOrder);
    Dictionary<Guid, string> attributeLabels = attributes.ToDictionary(each => each.Uid, each => each.Name);
    Dictionary<Guid, IReadOnlyList<VariantCoordinate>> tuples = [];
    foreach (Guid parent in parents)
    {
      foreach (KeyValuePair<Guid, IReadOnlyList<VariantCoordinate>> each in variants.CoordinatesUnder(parent))
      {
        tuples[each.Key] = each.Value;
      }
    }
    Dictionary<Guid, string> valueNames = [];
    // Value names are loaded only for attributes that the collected coordinates actually use.
    foreach (Guid attribute in tuples.Values.SelectMany(each => each).Select(each => each.AttributeUid).Distinct())
    {
      foreach (ProductAttributeValue value in variants.Values(attribute, includeArchived: true))
      {
        valueNames[value.Uid] = value.Name;
      }
    }
    foreach (Product variant in page.Where(each => each.ParentUid is not null))
    {
      if (tuples.TryGetValue(variant.Uid, out IReadOnlyList<VariantCoordinate>? tuple))
      {
        List<(string, string)> pairs = tuple
          .OrderBy(coordinate => attributeOrder.TryGetValue(coordinate.AttributeUid, out int rank) ? rank : int.MaxValue)
          .ThenBy(coordinate => coordinate.AttributeUid)
          .Select(coordinate => (valueNames.TryGetValue(coordinate.ValueUid, out string? value) ? value : string.Empty,
            attributeLabels.TryGetValue(coordinate.AttributeUid, out string? label) ? label : string.Empty))
          .Where(pair => pair.Item1.Length > 0)
          .ToList();
        // Both lists have equal length, and index i of one matches index i of the other.
        hit[variant.Uid] = [.. pairs.Select(pair => pair.Item1)];
        attributeNames[variant.Uid] = [.. pairs.Select(pair => pair.Item2)];
      }
    }
    return hit;
  }
}
