using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The transfer report's own read — every list the screen draws. There is no financial
/// figure to project: the items column is a unit count.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Transfers)]
public interface ITransferReportStore
{
    /// <summary>
    /// One read returns every list the transfer screen draws.
    /// </summary>
    TransferSummary Read(TransferSummaryRequest request);
}
#pragma warning restore CA1040
