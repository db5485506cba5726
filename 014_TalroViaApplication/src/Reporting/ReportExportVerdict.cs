namespace TalroVia.Application.Reporting;

/// <summary>
/// How a sheet's file ended — never an exception for a dialog no one answered.
/// </summary>
#pragma warning disable CA1040
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ReportExportVerdict
{
    /// <summary>The file was written; <see cref="ReportExportOutcome.Path"/> names it.</summary>
    Written = 1,

    /// <summary>The sheet had nothing to export; no file was created.</summary>
    NothingToExport = 2,

    /// <summary>The computer would not serve the folder; <see cref="ReportExportOutcome.Detail"/> says why.</summary>
    FolderRefused = 3,

    /// <summary>The operator closed the dialog; no file was created and nothing was reported as wrong.</summary>
    Cancelled = 4,
}
