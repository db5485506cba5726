namespace TalroVia.Application.Finance;

using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

/// <summary>The account one number descends into, the range, the optional branch, and the row limit.</summary>
[EditionFeature(Feature.AdvancedReporting)]
public readonly record struct DrillThroughRequest(
    int AccountCode,
    ReportRange Range,
    Guid? BranchUid = null,
    int Limit = 200);
