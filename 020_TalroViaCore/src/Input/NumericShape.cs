using TalroVia.Core.Monetary;

namespace TalroVia.Core.Input;

/// <summary>
/// The shape a numeric entry must fit, and what a value is worth inside that shape.
///
/// One type so <see cref="NumericRule"/> never branches on <see cref="InputKind"/>: a new
/// numeric kind is a row of data here and a factory there, not another set of conditionals
/// threading through the rule.
/// </summary>
/// <param name="DecimalPlaces">Places a value may carry. Zero for a whole count.</param>
/// <param name="MaximumWholeDigits">
/// Digits allowed before the decimal part. This is a practical ceiling, not a type width: it is
/// what keeps a slipped extra keystroke from becoming a price or a quantity nobody meant.
/// </param>
/// <param name="AllowNegative">Off for a price or a quantity taken from a bill.</param>
/// <param name="AllowZero">Off refuses zero.</param>
/// <param name="Minimum">Lowest acceptable value, when there is one.</param>
/// <param name="Maximum">Highest acceptable value, when there is one.</param>
public sealed record NumericShape(
    int DecimalPlaces,
    int MaximumWholeDigits,
    bool AllowNegative = false,
    bool AllowZero = true,
    decimal? Minimum = null,
    decimal? Maximum = null)
{
    /// <summary>Money's whole-digit ceiling, shared by the rule and the presenter that surfaces it.</summary>
    public const int MoneyWholeDigits = 12;
}
