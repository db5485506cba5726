/*
 * Pairs one product attribute with its list of values, as a plain immutable record.
 */
namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

[EditionFeature(Feature.BulkImportGrid)]
public sealed record BulkCreateOptionGroup(
    Domain.Catalog.ProductAttribute Attribute,
    IReadOnlyList<ProductAttributeValue> Values);
