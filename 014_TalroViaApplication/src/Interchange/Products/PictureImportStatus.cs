using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Where the picture run stands now. Idle means there is nothing in this shop to show; every other
/// value needs a picture import that has been started, by this computer or by the shop's other one.
/// </summary>
[EditionFeature(Feature.BulkImportWithPreview)]
public enum PictureImportStatus
{
    /// <summary>No picture import has ever been started in this shop.</summary>
    Idle = 0,
    /// <summary>
    /// The run is reading rows.
    /// </summary>
    Running = 1,
    /// <summary>
    /// The run is held and can continue.
    /// </summary>
    Paused = 2,

    /// <summary>Stop pressed; the rows being read from now on get nothing.</summary>
    Stopping = 3,
    /// <summary>
    /// Every row was read.
    /// </summary>
    Finished = 4,
    /// <summary>
    /// The run stopped before every row was read.
    /// </summary>
    Stopped = 5
}
