using System.Collections.Immutable;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The result of the count accuracy report.
/// </summary>
[EditionFeature(Feature.InventoryManagement)]
public readonly record struct CountAccuracyReport(
    CountAccuracyVerdict Verdict,
    CountAccuracyGrouping Grouping,
    IReadOnlyList<CountAccuracyGroup>? Groups,
    int MatchedGroups,
    int Counts,
    int Lines,
    long ShrinkageScaledUnits,
    Money? ShrinkageValue,
    int ExcludedLegacyCounts,
    bool ShowsValue)
{
    /// <summary>
    /// The groups, never null.
    /// </summary>
    public IReadOnlyList<CountAccuracyGroup> Rows => Groups ?? Array.Empty<CountAccuracyGroup>();

    /// <summary>
    /// Whether the examination was permitted and its registers were readable.
    /// </summary>
    public bool IsReported => Verdict == CountAccuracyVerdict.Reported;

    /// <summary>
    /// Zero counts alone means nothing was counted, which differs from counting and finding no
    /// shrinkage; a refused report also has zero counts, so it must be reported first.
    /// </summary>
    public bool NoCountsPerformed => IsReported && Counts == 0;

    /// <summary>
    /// Counts had been performed and none of them showed shrinkage.
    /// </summary>
    /// <remarks>
    /// Distinct from <see cref="NoCountsPerformed"/>: here <see cref="Counts"/> &gt; 0 and
    /// <see cref="ShrinkageScaledUnits"/> = 0.
    /// </remarks>
    public bool FoundNoVariance => IsReported && Counts > 0 && ShrinkageScaledUnits == 0;

    /// <summary>
    /// Whether <see cref="MatchedGroups"/> exceeded the rows presented.
    /// </summary>
    public bool IsTruncated => MatchedGroups > Rows.Count;

    /// <summary>
    /// Legacy counts left out of the totals, so shrinkage may understate what those counts would
    /// have shown.
    /// </summary>
    public bool ExcludedAnyLegacyCount => ExcludedLegacyCounts > 0;

    /// <summary>
    /// Whether, grouped by counter, every group's rate lies within <see cref="UniformSpread"/> of the
    /// highest rate.
    /// </summary>
    /// <remarks>
    /// Needs at least two groups and a non-zero highest rate; agreement on zero shrinkage says nothing.
    /// </remarks>
    public bool VarianceIsUniform
    {
        get
        {
            // Uniformity is judged only across counters, and one counter has nothing to be
            // compared with.
            if (Grouping != CountAccuracyGrouping.Counter || Rows.Count < 2)
            {
                return false;
            }

            var highest = 0m;
            // Starts at the largest decimal so the first rate always replaces it; highest starts
            // at zero, so negative rates never raise it.
            var lowest = decimal.MaxValue;
            foreach (var group in Rows)
            {
                var rate = group.ShrinkageRate;
                if (rate > highest)
                {
                    highest = rate;
                }

                if (rate < lowest)
                {
                    lowest = rate;
                }
            }

            // With rates 0.08 and 0.07 the spread 0.01 is within 0.02, a quarter of 0.08, so
            // uniform; 0.08 against 0.05 is not.
            return highest > 0m && highest - lowest <= highest * UniformSpread;
        }
    }

    /// <summary>
    /// The largest spread, as a share of the highest rate, at which rates still count as uniform.
    /// </summary>
    private const decimal UniformSpread = 0.25m;
}
