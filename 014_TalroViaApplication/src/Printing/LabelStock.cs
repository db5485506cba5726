using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// One label stock: a pre-cut pack carrying its die-cut <see cref="Pack"/>, or a
/// plain label printed <see cref="LabelsAcross"/> wide.
/// </summary>
/// <remarks>
/// Every length is in micrometres.
/// </remarks>
[EditionFeature(Feature.DirectLabelPrinting)]
public sealed record LabelStock(
    string Code,
    LabelStockKind Kind,
    string Name,
    int WidthMicrometres,
    int HeightMicrometres,
    int CornerMicrometres,
    int GapMicrometres,
    LabelMediaMark Mark,
    int LabelsAcross = 1,
    LabelPack? Pack = null)
{
    /// <summary>
    /// Kind alone decides this; Pack may be null even when it is true, and PreCut throws when there
    /// is no Pack.
    /// </summary>
    public bool IsPack => Kind == LabelStockKind.Pack;
}
