using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// Facts learned from the selected printer driver.  CanSenseBlackMark is optional driver evidence.
/// </summary>
[EditionFeature(Feature.LabelPrinting)]
public sealed record LabelDeviceFacts(int DotsPerInch, string PrinterName, bool CanSenseBlackMark)
{
    /// <summary>
    /// An empty printer name means no printer is chosen, so HasPrinter is false; a null name would
    /// throw here rather than read as absent.
    /// </summary>
    public bool HasPrinter => PrinterName.Length > 0;
}
