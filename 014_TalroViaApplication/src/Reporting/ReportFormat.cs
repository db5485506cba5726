using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The three ways a filled sheet becomes a file.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public enum ReportFormat
{
    /// <summary>
    /// Each format has exactly one writer, which knows the format's extension.
    /// </summary>
    Spreadsheet = 1,
    Csv = 2,
    Pdf = 3,
}
#pragma warning restore CA1040
