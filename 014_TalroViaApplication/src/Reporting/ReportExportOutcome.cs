using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What a save did.
///
/// A pair rather than just a path so the shell can tell a dialog the shopkeeper dismissed —
/// which merely means nothing was written — from an export that asked to write and could not.
/// Only the second should be worth saying. Say <see cref="ReportExportVerdict.Cancelled"/> instead and
/// the shopkeeper sees their own choice echoed back as a fault.
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct ReportExportOutcome(
    ReportExportVerdict Verdict, string Path, int Rows)
{
    /// <summary>
    /// Rows is the count actually written; the shell can report it next to the path.
    /// </summary>
    public static ReportExportOutcome Written(string path, int rows) =>
        new(ReportExportVerdict.Written, path, rows);

    /// <summary>
    /// The path is always empty and rows zero. Passing Written here would make IsWritten true with
    /// no path.
    /// </summary>
    public static ReportExportOutcome No(ReportExportVerdict verdict) => new(verdict, string.Empty, 0);

    /// <summary>
    /// Every other verdict, Cancelled included, reads as not written.
    /// </summary>
    public bool IsWritten => Verdict == ReportExportVerdict.Written;
}
