/*
 * Starts a picture import of the given items for a user actor and returns its launch.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public interface IProductPictureImporter
{
    ImportPictureLaunch Start(UserActor actor, IReadOnlyList<ImportPictureItem> items);
}
