using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What a save needs to decide where the file should start.
///
/// <see cref="Folder"/> is passed rather than assumed because it is shell state, not report state:
/// the desktop app's "ReportFolder" decides it, and the policy in Application should not know
/// where that lives.
/// </summary>
[EditionFeature(Feature.Reporting)]
public readonly record struct ReportFileRequest(ReportSheet Sheet, ReportFormat Format, string Folder);
