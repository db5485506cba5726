using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>One kind of change the Bulk Edit page's Change list offers.</summary>
/// <param name="Id">The option's identifier.</param>
/// <param name="Title">The option's display title.</param>
[EditionFeature(Feature.ProductImport)]
public sealed record BulkEditChangeOption(int Id, string Title);
