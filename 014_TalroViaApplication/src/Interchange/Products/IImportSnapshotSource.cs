/*
 * Supplies the import snapshot through a single parameterless Load call.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public interface IImportSnapshotSource
{
    ImportSnapshot Load();
}
