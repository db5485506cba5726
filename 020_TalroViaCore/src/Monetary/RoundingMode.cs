namespace TalroVia.Core.Monetary;

/// <summary>
/// How an amount that falls between two representable figures is settled: when a product or
/// quotient is brought back to the money scale (<see cref="Money.Scale"/>), and when a line total
/// or a tax component is brought to its currency's decimal places.
/// </summary>
/// <remarks>
/// <para>
/// There are three rules. The other members are the names the same rules go by across the code:
/// each is equal to one of the three, so a mode compares equal to every name of its rule.
/// </para>
/// <para>
/// The default value, <see cref="HalfAwayFromZero"/>, is a working rule, so a
/// <c>default(RoundingMode)</c> rounds rather than refuses.
/// </para>
/// </remarks>
public enum RoundingMode
{
    /// <summary>
    /// A half goes away from zero: 2.125 becomes 2.13 and -2.125 becomes -2.13 at two places.
    /// Anything else goes to the nearer figure.
    /// </summary>
    HalfAwayFromZero = 0,

    /// <summary>
    /// A half goes to the even neighbour (banker's rounding): 2.125 becomes 2.12 and 2.135
    /// becomes 2.14 at two places. Anything else goes to the nearer figure.
    /// </summary>
    HalfEven = 1,

    /// <summary>
    /// No rounding at all: a figure that would need rounding is refused rather than changed. Used
    /// where every figure is known to be exact, such as a worked sample.
    /// </summary>
    None = 2,

    /// <summary>The name <see cref="HalfAwayFromZero"/> goes by in settings and pricing.</summary>
    HalfUp = HalfAwayFromZero,

    /// <inheritdoc cref="HalfUp"/>
    RoundHalfUp = HalfAwayFromZero,

    /// <summary>The name <see cref="HalfAwayFromZero"/> goes by in formatting, after <see cref="MidpointRounding.AwayFromZero"/>.</summary>
    AwayFromZero = HalfAwayFromZero,

    /// <inheritdoc cref="AwayFromZero"/>
    MidpointAwayFromZero = HalfAwayFromZero,

    /// <summary>The till's ordinary rule: <see cref="HalfAwayFromZero"/>.</summary>
    Standard = HalfAwayFromZero,

    /// <inheritdoc cref="Standard"/>
    ToNearest = HalfAwayFromZero,

    /// <summary>Retail rounding: a half goes away from zero, as <see cref="HalfAwayFromZero"/>.</summary>
    RetailRound = HalfAwayFromZero,

    /// <summary>Strict retail rounding: a half goes to the even digit, as <see cref="HalfEven"/>.</summary>
    RetailRoundStrict = HalfEven,

    /// <summary>The name <see cref="HalfEven"/> goes by in formatting, after <see cref="MidpointRounding.ToEven"/>.</summary>
    ToEven = HalfEven,

    /// <inheritdoc cref="ToEven"/>
    ToNearestEven = HalfEven,

    /// <inheritdoc cref="ToEven"/>
    TiesToEven = HalfEven,

    /// <summary>Banker's rounding: <see cref="HalfEven"/>.</summary>
    Bankers = HalfEven,

    /// <inheritdoc cref="Bankers"/>
    BankersRounding = HalfEven,
}
