/*
 * Reports the facts about the picture file at one full path.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public interface IPictureFileProbe
{
    PictureFileFacts Probe(string fullPath);
}
