namespace TalroVia.Core.Monetary;

/// <summary>
/// A shop's round-off rule: the step amounts are rounded to, which way they move onto it, and the
/// largest adjustment the rule may make. Used for a document's total and for the change a cash
/// tender hands back.
/// </summary>
/// <remarks>
/// <c>default(RoundOffPolicy)</c> is <see cref="None"/>: it rounds nothing.
/// </remarks>
public readonly record struct RoundOffPolicy
{
    private RoundOffPolicy(RoundOffStep step, Money maximum, RoundOffDirection direction)
    {
        Step = step;
        Maximum = maximum;
        Direction = direction;
    }

    /// <summary>The policy that rounds nothing.</summary>
    public static RoundOffPolicy None => default;

    /// <summary>The step amounts are rounded to; <see cref="RoundOffStep.None"/> for no rounding.</summary>
    public RoundOffStep Step { get; }

    /// <summary>The ceiling on the size of one adjustment; a rounding that would move further is not made.</summary>
    internal Money Maximum { get; }

    /// <summary>Which way an amount moves onto the step.</summary>
    internal RoundOffDirection Direction { get; }

    /// <summary>Creates a policy.</summary>
    /// <param name="step">The step to round to.</param>
    /// <param name="maximum">
    /// The largest adjustment, in the currency amounts will be in. Zero or more; a rounding that
    /// would adjust by more is not made.
    /// </param>
    /// <param name="direction">Which way an amount moves onto the step.</param>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="step"/> has no fixed size (<see cref="RoundOffStep.Custom"/>), or
    /// <paramref name="maximum"/> is negative.
    /// </exception>
    /// <exception cref="ArgumentException"><paramref name="step"/> does not fit the currency of <paramref name="maximum"/>.</exception>
    public static RoundOffPolicy Create(
        RoundOffStep step, Money maximum, RoundOffDirection direction = RoundOffDirection.Nearest)
    {
        // Size throws for a step with no fixed size before anything else is checked.
        _ = RoundOffSteps.Size(step);
        if (maximum.IsNegative)
        {
            throw new ArgumentOutOfRangeException(nameof(maximum), maximum, "A round-off ceiling cannot be negative.");
        }

        if (!step.FitsCurrency(maximum.Currency))
        {
            throw new ArgumentException(
                FormattableString.Invariant($"A {step} step cannot be paid in {maximum.Currency}: it is not a whole number of its minor units."),
                nameof(step));
        }

        return new RoundOffPolicy(step, maximum, direction);
    }

    /// <summary>
    /// Rounds <paramref name="amount"/> to the step in the policy's direction; a half between two
    /// steps is settled by <paramref name="mode"/>.
    /// </summary>
    internal RoundOffResult Apply(Money amount, RoundingMode mode)
    {
        var zero = Money.Zero(amount.Currency);
        if (Step == RoundOffStep.None)
        {
            return new RoundOffResult(amount, zero, Applied: false);
        }

        // The step in scaled units: 0.05 is 500.
        var step = (long)(RoundOffSteps.Size(Step) * Money.ScaleFactor);
        var steps = (decimal)amount.ScaledUnits / step;
        var whole = Direction switch
        {
            RoundOffDirection.Down => decimal.Truncate(steps),
            RoundOffDirection.Up => steps < 0 ? decimal.Floor(steps) : decimal.Ceiling(steps),
            _ => mode == RoundingMode.HalfEven
                ? decimal.Round(steps, 0, MidpointRounding.ToEven)
                : decimal.Round(steps, 0, MidpointRounding.AwayFromZero),
        };

        var rounded = Money.FromScaledUnits(checked((long)whole * step), amount.Currency);
        var adjustment = rounded - amount;

        // Beyond the ceiling the rule does not round at all, rather than rounding part of the way.
        if (Math.Abs(adjustment.ScaledUnits) > Math.Abs(Maximum.ScaledUnits))
        {
            return new RoundOffResult(amount, zero, Applied: false);
        }

        return new RoundOffResult(rounded, adjustment, Applied: true);
    }
}
