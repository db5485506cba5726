/*
 * Derives the range a comparison is measured against, or null when no comparison is asked for or
 * the range is empty.
 */
namespace TalroVia.Application.Finance;

using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

/// <summary>The prior range a comparison period implies.</summary>
[EditionFeature(Feature.AdvancedReporting)]
public static class ComparisonRanges
{
    public static ReportRange? Prior(ReportRange range, ComparisonPeriod compare)
    {
        if (compare == ComparisonPeriod.None || range.IsEmpty)
        {
            return null;
        }

        // Any comparison other than the same period last year takes the Days just before From:
        // with From 11 March and Days 10, the prior range runs from 1 to 10 March.
        return compare == ComparisonPeriod.SamePeriodLastYear
            ? new ReportRange(range.From.AddYears(-1), range.To.AddYears(-1))
            : new ReportRange(range.From.AddDays(-range.Days), range.From.AddDays(-1));
    }
}
