/*
 * Exposes the picture run's current snapshot and raises Changed. It also lets a caller pause,
 * continue, stop or clear the run.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

[EditionFeature(Feature.BulkImportWithPreview)]
public interface IProductPictureImportMonitor
{
    PictureImportSnapshot Current { get; }

    event EventHandler Changed;

    void PauseRun();
    void ContinueRun();
    void StopRun();
    void Clear();
}
