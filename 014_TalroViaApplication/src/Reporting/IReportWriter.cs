using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Writes one sheet to one file format. The exports service resolves a format to its writer and hands
/// over a stream the shell has already opened; the writer names no path and opens no file itself.
/// </summary>
/// <remarks>
/// The destination stream is owned by the caller. <paramref name="cancellationToken"/> is honoured
/// between rows.
/// </remarks>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface IReportWriter
{
    /// <summary>The format's own extension, without its dot.</summary>
    string Extension { get; }

    /// <summary>
    /// The format this writer serves; the exports service resolves a format to exactly one writer.
    /// </summary>
    ReportFormat Format { get; }

    /// <summary>Writes <paramref name="sheet"/> to <paramref name="destination"/>, reporting rows already written.</summary>
    void Write(
        ReportSheet sheet,
        Stream destination,
        IProgress<int> progress,
        CancellationToken cancellationToken);
}
#pragma warning restore CA1040
