/*
 * Writes one product family for a user actor, cancellably, and returns a ProductFamilyWriteResult.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public interface IProductFamilyWriter
{
    Task<ProductFamilyWriteResult> WriteAsync(UserActor actor, ProductFamilyWrite family, CancellationToken cancellationToken);
}
