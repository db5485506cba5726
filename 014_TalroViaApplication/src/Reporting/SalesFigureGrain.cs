using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// What a grouping's figures count — named, so the one grain's shape is the same wherever it
/// is produced or shown.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public enum SalesFigureGrain
{
    /// <summary>
    /// Sale value: a sale's documents over the business date.
    /// </summary>
    Document = 1,

    /// <summary>
    /// What was sold: the lines, and a group's units.
    /// </summary>
    Line = 2,

    /// <summary>What was paid: tenders — money and payment method.</summary>
    Tender = 3,
}
#pragma warning restore CA1040
