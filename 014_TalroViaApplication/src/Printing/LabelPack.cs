using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The die-cut grid that decides where a pre-cut sheet's labels sit: the
/// first label's offset and the pitch between labels, in micrometres, with the
/// pack's Avery code.
/// </summary>
[EditionFeature(Feature.DirectLabelPrinting)]
public sealed record LabelPack(
    int Columns,
    int Rows,
    int OffsetXMicrometres,
    int OffsetYMicrometres,
    int PitchXMicrometres,
    int PitchYMicrometres,
    string AveryCode)
{
    /// <summary>Labels on one A4 sheet.</summary>
    public int PerSheet => Columns * Rows;
}
