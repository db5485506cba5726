/*
 * Period to compare against; None is zero, so it is the default.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Finance;

[EditionFeature(Feature.PeriodComparison)]
public enum ComparisonPeriod
{
    None = 0,
    PreviousPeriod = 1,
    SamePeriodLastYear = 2,
}
