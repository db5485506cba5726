namespace TalroVia.Core.Monetary;

/// <summary>
/// What a <see cref="RoundOffPolicy"/> made of an amount: the figure it rounded to and the
/// adjustment between them.
/// </summary>
/// <param name="Rounded">The amount on the step; the amount itself when nothing was applied.</param>
/// <param name="Adjustment">
/// <c>Rounded</c> less the original amount, either sign; zero when nothing was applied. The
/// original plus the adjustment is always the rounded figure.
/// </param>
/// <param name="Applied">
/// Whether the policy rounded the amount. False for <see cref="RoundOffPolicy.None"/>, and when
/// the adjustment would have exceeded the policy's ceiling; an amount already on the step is
/// applied with a zero adjustment.
/// </param>
public readonly record struct RoundOffResult(Money Rounded, Money Adjustment, bool Applied);
