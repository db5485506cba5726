using TalroVia.Core.Monetary;

namespace TalroVia.Application.Payments;

/// <summary>
/// The store wording for a <see cref="RoundOffPolicy"/>.
/// </summary>
/// <remarks>
/// The words are stored in their enum spelling, matching how every other enum-valued setting is
/// stored.
/// </remarks>
public static class ChangeRoundingSettings
{
    /// <summary>
    /// These words are persisted; renaming one makes already-saved settings read as unrecognised.
    /// </summary>
    public const string StepNoneToken = "none";
    public const string StepFiveThousandthsToken = "five_thousandths";
    public const string StepHundredthToken = "hundredth";
    public const string StepFiveHundredthsToken = "five_hundredths";
    public const string StepTenthToken = "tenth";
    public const string StepHalfToken = "half";
    public const string StepOneToken = "one";
    public const string StepFiveToken = "five";
    public const string StepTenToken = "ten";
    public const string DirectionNearestToken = "nearest";
    public const string DirectionDownToken = "down";
    public const string DirectionUpToken = "up";

    /// <summary>The default round-off ceiling, in scaled units.</summary>
    public const long DefaultMaximumScaledUnits = 100000;

    /// <summary>
    /// Builds the policy from its stored words.
    /// </summary>
    /// <remarks>
    /// An unrecognised word reads as NO policy rather than as a different recognised one. A
    /// ceiling below zero, or a step that does not fit the currency, reads as none as well.
    /// </remarks>
    public static ChangeRoundingConfiguration Resolve(
        string? stepToken,
        string? directionToken,
        long maximumScaledUnits,
        Currency currency)
    {
        var step = Step(stepToken);
        var direction = Direction(directionToken);
        // A negative ceiling or a step finer than the currency allows makes the whole setting
        // unrecognised, even with valid words.
        var recognised = step is not null && direction is not null
            && maximumScaledUnits >= 0 && step.Value.FitsCurrency(currency);

        // A stored "none" step with a valid direction and ceiling yields no policy but still
        // reports recognised, unlike a misspelt step.
        if (step is not { } rounding || rounding == RoundOffStep.None || !recognised)
        {
            // Reporting the recognition flag here lets a caller tell a deliberate "none" from
            // stored words that failed to parse.
            return new ChangeRoundingConfiguration(RoundOffPolicy.None, recognised);
        }

        return new ChangeRoundingConfiguration(
            RoundOffPolicy.Create(
                rounding,
                Money.FromScaledUnits(maximumScaledUnits, currency),
                direction!.Value),
            IsRecognised: true);
    }

    /// <summary>
    /// The stored word for a step — the inverse of the mapping <see cref="Resolve"/> applies.
    /// </summary>
    public static string TokenFor(RoundOffStep step) => step switch
    {
        RoundOffStep.None => StepNoneToken,
        RoundOffStep.FiveThousandths => StepFiveThousandthsToken,
        RoundOffStep.Hundredth => StepHundredthToken,
        RoundOffStep.FiveHundredths => StepFiveHundredthsToken,
        RoundOffStep.Tenth => StepTenthToken,
        RoundOffStep.Half => StepHalfToken,
        RoundOffStep.One => StepOneToken,
        RoundOffStep.Five => StepFiveToken,
        RoundOffStep.Ten => StepTenToken,
        _ => throw new ArgumentOutOfRangeException(
            nameof(step),
            step,
            "A .99 ending is a bulk-pricing rule, not a change-rounding step."),
    };

    /// <inheritdoc cref="TokenFor(RoundOffStep)"/>
    public static string TokenFor(RoundOffDirection direction) => direction switch
    {
        RoundOffDirection.Nearest => DirectionNearestToken,
        RoundOffDirection.Down => DirectionDownToken,
        RoundOffDirection.Up => DirectionUpToken,
        _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, "Unknown round-off direction."),
    };

    /// <summary>The step words, in the order they are offered.</summary>
    public static IReadOnlyList<string> StepTokens { get; } =
    [
        StepNoneToken, StepFiveThousandthsToken, StepHundredthToken, StepFiveHundredthsToken,
        StepTenthToken, StepHalfToken, StepOneToken, StepFiveToken, StepTenToken,
    ];

    /// <summary>The direction words, in the order they are offered.</summary>
    public static IReadOnlyList<string> DirectionTokens { get; } =
    [
        DirectionNearestToken, DirectionDownToken, DirectionUpToken,
    ];

    /// <summary>
    /// Matching is exact and case-sensitive, so "None" or " none" is unrecognised rather than
    /// treated as none.
    /// </summary>
    private static RoundOffStep? Step(string? token) => token switch
    {
        StepNoneToken => RoundOffStep.None,
        StepFiveThousandthsToken => RoundOffStep.FiveThousandths,
        StepHundredthToken => RoundOffStep.Hundredth,
        StepFiveHundredthsToken => RoundOffStep.FiveHundredths,
        StepTenthToken => RoundOffStep.Tenth,
        StepHalfToken => RoundOffStep.Half,
        StepOneToken => RoundOffStep.One,
        StepFiveToken => RoundOffStep.Five,
        StepTenToken => RoundOffStep.Ten,
        _ => null,
    };

    private static RoundOffDirection? Direction(string? token) => token switch
    {
        DirectionNearestToken => RoundOffDirection.Nearest,
        DirectionDownToken => RoundOffDirection.Down,
        DirectionUpToken => RoundOffDirection.Up,
        _ => null,
    };
}

/// <summary>
/// A stored round-off configuration together with whether its words were recognised.
/// </summary>
/// <param name="Policy">The policy to apply — <see cref="RoundOffPolicy.None"/> when the words are unrecognised.</param>
/// <param name="IsRecognised">
/// Whether the stored words built a policy. An unconfigured setting is never reported as
/// recognised: a store with none has not chosen a rounding rule, so it must not read as one.
/// </param>
public readonly record struct ChangeRoundingConfiguration(
    RoundOffPolicy Policy,
    bool IsRecognised);
