/*
 * Checks how ClockPlausibility.Classify grades a clock disagreement under the provisional default
 * policy. No disagreement is Trusted, one up to the ahead threshold is Derived, one beyond either
 * threshold is Suspect, and with no mark nothing is Trusted.
 */
using TalroVia.Core.Time;

namespace TalroVia.Application.Tests.Core;

public sealed class ClockTests
{
    private static readonly ClockPlausibilityPolicy Policy = ClockPlausibilityPolicy.ProvisionalDefault;

    [Fact]
    public void Disagreement_is_classified_by_direction_and_threshold()
    {
        HighWaterMark mark = HighWaterMark.Establish(DateTimeOffset.UnixEpoch.AddYears(55), default);

        Assert.Equal(TimeConfidence.Trusted, ClockPlausibility.Classify(mark, TimeSpan.Zero, Policy));
        // A disagreement exactly at the threshold is still Derived; one second past it turns
        // Suspect.
        Assert.Equal(TimeConfidence.Derived, ClockPlausibility.Classify(mark, Policy.AheadWarningThreshold, Policy));
        Assert.Equal(TimeConfidence.Suspect, ClockPlausibility.Classify(mark, Policy.AheadWarningThreshold + TimeSpan.FromSeconds(1), Policy));
        Assert.Equal(TimeConfidence.Suspect, ClockPlausibility.Classify(mark, -Policy.BehindWarningThreshold - TimeSpan.FromSeconds(1), Policy));
    }

    [Fact]
    public void Without_an_established_mark_time_is_never_trusted()
    {
        Assert.Equal(TimeConfidence.Derived, ClockPlausibility.Classify(HighWaterMark.None, TimeSpan.Zero, Policy));
    }
}
