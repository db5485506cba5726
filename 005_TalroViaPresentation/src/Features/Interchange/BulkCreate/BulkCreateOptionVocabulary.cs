/*
 * Bundles attribute groups, a SKU pattern, a barcode prefix and an add-values flag into one
 * immutable record.
 */
namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

using System.Collections.Generic;
using TalroVia.Core.Editions;

[EditionFeature(Feature.BulkImportGrid)]
public sealed record BulkCreateOptionVocabulary(
    IReadOnlyList<BulkCreateOptionGroup> Attributes,
    string SkuPattern,
    string BarcodePrefix,
    bool CanAddValues)
{
    /// <summary>
    /// An empty carrier with no groups, empty strings, and adding values off.
    /// </summary>
    public static BulkCreateOptionVocabulary None { get; } = new(
        [],
        string.Empty,
        string.Empty,
        false);
}
