using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>
/// What archiving a product asks for: the product, and whether its
/// last known on hand is understood to be written off. `<see cref="Confirmed"/>` false
/// first to find out whether that stock must be written off at all.
/// </summary>
/// <param name="ProductUid">The product to archive.</param>
/// <param name="Confirmed">True once the written-off cost has been confirmed.</param>
public readonly record struct ArchiveProductRequest(Guid ProductUid, bool Confirmed = false);
