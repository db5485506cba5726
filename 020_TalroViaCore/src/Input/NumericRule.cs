using System.Globalization;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Core.Input;

/// <summary>
/// The one rule for a number the till records: money, a quantity, a rate, a count. They share
/// every rule that keeps a stray keystroke out and differ in one: what a value looks like at rest.
/// </summary>
/// <remarks>
/// That difference is a delegate rather than four classes because the alternative is four copies
/// of <see cref="Validate"/> and <see cref="Regroup"/> that drift the first time one of them is
/// fixed. It captures the <see cref="Currency"/> or the <see cref="Unit"/> the caller bound it to
/// and fills the value in at the precision that <em>carries it</em>, which is the whole reason
/// this class exists: rounding a malformed entry down to two places is exactly how an amount the
/// cashier never typed becomes the amount that is charged.
/// </remarks>
public sealed class NumericRule : IInputRule
{
    /// <summary>
    /// Room an expression needs beyond the characters of the figure itself.
    /// </summary>
    private const int ExpressionExtraLength = 32;

    private readonly FormatProfile _profile;
    private readonly Func<decimal, string> _render;

    private NumericRule(
        InputKind kind,
        FormatProfile profile,
        NumericShape shape,
        Func<decimal, string> render,
        bool groupsLive = false,
        bool allowExpressions = false)
    {
        Kind = kind;
        GroupsLive = groupsLive;
        AllowsExpressions = allowExpressions;
        _profile = profile;
        Shape = shape;
        _render = render;

        // Whole digits, then the separators those digits may carry, then the sign, then the
        // decimal part.
        var groups = Math.Max(0, (shape.MaximumWholeDigits - 1) / 2);
        // A leading minus, the whole digits, one group separator per two of them (an upper bound
        // that covers a grouping of three as well as the Indian two after the first three), the
        // radix and its places, and room for a sum. Money with two places: 1 + 12 + 5 + 3 + 32 =
        // 53.
        MaxLength = (shape.AllowNegative ? 1 : 0)
                    + shape.MaximumWholeDigits
                    + groups
                    + (shape.DecimalPlaces > 0 ? 1 + shape.DecimalPlaces : 0)
                    + (allowExpressions ? ExpressionExtraLength : 0);
    }

    /// <summary>Money: a price, a limit, an opening float.</summary>
    public static NumericRule Money(
        FormatProfile profile,
        bool allowNegative = false,
        bool allowZero = true,
        decimal? minimum = null,
        decimal? maximum = null,
        bool allowExpressions = true,
        int? decimalPlaces = null)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var currency = profile.Currency;
        // A caller may ask for fewer places than the currency carries, never more; a negative
        // request falls to zero.
        var places = decimalPlaces is { } chosen
            ? Math.Clamp(chosen, 0, currency.DecimalPlaces)
            : currency.DecimalPlaces;

        var shape = new NumericShape(
            places,
            NumericShape.MoneyWholeDigits,
            allowNegative,
            allowZero,
            minimum,
            maximum);

        // A money field carries thousands separators while the cashier types — the place where
        // nobody reads the figure until it has already been charged.
        return new NumericRule(InputKind.Money, profile, shape,
            value => ValueFormat.Editable(Monetary.Money.FromDecimal(value, currency), profile), groupsLive: true,
            allowExpressions: allowExpressions);
    }

    /// <summary>A quantity of a unit.</summary>
    public static NumericRule Quantity(FormatProfile profile, Unit unit, bool allowNegative = false, bool allowZero = false)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(unit);

        // Whole digits: a quantity sent to the scale or the kitchen printer as too many digits
        // fails there, well past the moment the cashier could still change it.
        var shape = new NumericShape(unit.DecimalPlaces, 9, allowNegative, allowZero);

        return new NumericRule(InputKind.Quantity, profile, shape,
            value => ValueFormat.Editable(Quantities.Quantity.FromDecimal(value, unit), profile));
    }

    /// <summary>A rate carried as a number out of a hundred — discount, tax, markup.</summary>
    public static NumericRule Percent(FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Two places is the finest a displayed percentage is ever shown at; a finer figure
        // belongs in the tax engine, which is not the cashier's to type.
        var shape = new NumericShape(2, 3, AllowNegative: false, AllowZero: true, Maximum: 100m);

        return new NumericRule(InputKind.Percent, profile, shape,
            value => Plain(value, 2, profile));
    }

    /// <summary>
    /// A count with no unit and no fraction — guests seated, stickers to print.
    /// Distinct from <see cref="Quantity"/> because a quantity always has a unit.
    /// </summary>
    public static NumericRule WholeNumber(
        FormatProfile profile,
        long? minimum = null,
        long? maximum = null,
        bool allowNegative = false)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // A long bound fits a decimal exactly, so converting it loses nothing.
        var shape = new NumericShape(
            0,
            10,
            allowNegative,
            AllowZero: true,
            minimum is { } low ? low : null,
            maximum is { } high ? high : null);

        return new NumericRule(InputKind.WholeNumber, profile, shape,
            value => Plain(value, 0, profile));
    }

    public InputKind Kind { get; }

    public int MaxLength { get; }

    /// <summary>What the rule lets through, and what a value is worth to it.</summary>
    public NumericShape Shape { get; }

    /// <summary>
    /// Whether groups of digits are drawn as the cashier types, and in the text
    /// <see cref="Normalise"/> returns.
    /// </summary>
    public bool GroupsLive { get; }

    /// <summary>
    /// Whether the text is read as a sum rather than as a number.
    /// </summary>
    public bool AllowsExpressions { get; }

    /// <summary>Whether the text in hand is a sum rather than a number.</summary>
    public bool HoldsExpression(string? text)
        => AllowsExpressions && AmountExpression.IsExpression(text?.Trim());

    /// <summary>
    /// Whether a sum typed into the field is worked out to its result.
    /// </summary>
    public bool EvaluatesExpressions => AllowsExpressions;

    /// <inheritdoc />
    public bool Accepts(string proposed)
        => AllowsExpressions && AmountExpression.IsExpression(proposed)
            ? AmountExpression.Accepts(proposed, _profile, Shape)
            : NumericKeystroke.Accepts(proposed, _profile, Shape);

    /// <inheritdoc />
    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // Paste can lead with the currency symbol that a typed value never carries.
        var affix = _profile.Decoration.Affix;
        // The affix is taken out before characters are folded, so a symbol made of letters is
        // removed whole rather than left as stray letters.
        var working = affix.Length > 0 ? pasted.Replace(affix, string.Empty, StringComparison.Ordinal) : pasted;

        var builder = new System.Text.StringBuilder(working.Length);
        foreach (var c in working)
        {
            if (char.IsWhiteSpace(c) || InputText.IsControl(c))
            {
                continue;
            }

            // Without expressions a percent sign is no part of a number; with them it may be
            // part of the sum.
            if (c != '%' || AllowsExpressions)
            {
                // Each kept character is folded to an ASCII digit where it is one, so a pasted
                // figure in another script reads the same as a typed one.
                builder.Append(InputText.FoldDigit(c));
            }
        }

        var folded = builder.ToString();

        // But only where there is a sum around it: a percentage on its own is just the number.
        if (AllowsExpressions && folded.Contains('%') && !HasArithmeticBesidePercent(folded))
        {
            folded = folded.Replace("%", string.Empty, StringComparison.Ordinal);
        }

        return folded;
    }

    /// <summary>Whether an operator other than a leading minus stands in the text.</summary>
    private static bool HasArithmeticBesidePercent(string text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            // A minus at the start is the sign of the first figure, not an operator, so "-10%" on
            // its own still loses its percent sign.
            if (c is '*' or '+' or '/' || (c == '-' && index > 0))
            {
                return true;
            }
        }

        return false;
    }

    /// <inheritdoc />
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();

        if (trimmed.Length == 0 || !TryRead(trimmed, out var value))
        {
            return trimmed;
        }

        var rendered = _render(value);
        // Regrouping with the caret at zero is only for the text; the caret it returns is thrown
        // away.
        return GroupsLive ? Regroup(rendered, 0).Text : rendered;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Only grouping is real: a decimal separator is the radix and moves nothing, an expression
    /// operator would reach far enough to undo the check the cashier is meant to make, and a
    /// minus is not a weight.
    /// </remarks>
    public bool IsGrouping(char c)
        => GroupsLive && NumericKeystroke.IsGroupSeparator(c, _profile);

    /// <inheritdoc />
    public RegroupedText Regroup(string text, int caret)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The caret is clamped so a stale position past the end of the text cannot index beyond
        // it.
        caret = Math.Clamp(caret, 0, text.Length);

        // A field that does not group live keeps its text as typed.
        if (!GroupsLive)
        {
            return new RegroupedText(text, caret);
        }

        var whole = new System.Text.StringBuilder(text.Length);
        var decimals = new System.Text.StringBuilder(text.Length);
        var negative = false;
        var sawDecimal = false;
        var separator = '.';
        // Counts the characters left of the caret that survive regrouping: digits, the sign and
        // the radix, but not group separators. The caret is placed after the same count in the
        // rebuilt text.
        var significantBelowCaret = 0;

        for (var index = 0; index < text.Length; index++)
        {
            var c = text[index];
            var counts = true;

            if (InputText.IsDigit(c))
            {
                (sawDecimal ? decimals : whole).Append(c);
            }
            else if (c == '-' && index == 0)
            {
                negative = true;
            }
            else if (!sawDecimal && NumericKeystroke.IsDecimalSeparator(c, _profile))
            {
                sawDecimal = true;
                separator = c;
            }
            else if (!sawDecimal && NumericKeystroke.IsGroupSeparator(c, _profile))
            {
                // A group separator after the radix is not grouping and falls through to the
                // refusal below.
                counts = false;
            }
            else
            {
                // Any other character, such as an operator in a sum, leaves the text and caret
                // exactly as they were.
                return new RegroupedText(text, caret);
            }

            if (counts && index < caret)
            {
                significantBelowCaret++;
            }
        }

        var rebuilt = (negative ? "-" : string.Empty)
                      + ValueFormat.GroupWhole(whole.ToString(), _profile)
                      + (sawDecimal ? separator + decimals.ToString() : string.Empty);

        // Which character of the result is the radix. Found once, by counting back from the end,
        // so that finding every character that counts while placing the caret below cannot find
        // it a second time.
        var radix = sawDecimal ? rebuilt.Length - decimals.Length - 1 : -1;

        var newCaret = 0;
        // With nothing significant left of the caret it goes to the start, ahead of any sign.
        if (significantBelowCaret > 0)
        {
            var seen = 0;
            for (var index = 0; index < rebuilt.Length; index++)
            {
                if (InputText.IsDigit(rebuilt[index]) || rebuilt[index] == '-' || index == radix)
                {
                    if (++seen == significantBelowCaret)
                    {
                        // Example: "12345|" with grouping by three becomes "12,345"; five digits
                        // counted, so the caret lands after the fifth, at index 6.
                        newCaret = index + 1;
                        break;
                    }
                }
            }
        }

        return new RegroupedText(rebuilt, newCaret);
    }

    /// <inheritdoc />
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();

        if (trimmed.Length == 0)
        {
            // An empty field passes here; whether a value is required is not this rule's to
            // decide.
            return InputVerdict.Accepted;
        }

        if (!TryRead(trimmed, out var value))
        {
            return InputVerdict.Refuse(InputProblem.NotANumber);
        }

        // The sign and zero checks come before the bounds, so a negative entry reports Negative
        // even when a minimum would also refuse it.
        if (value < 0 && !Shape.AllowNegative)
        {
            return InputVerdict.Refuse(InputProblem.Negative);
        }

        if (value == 0 && !Shape.AllowZero)
        {
            return InputVerdict.Refuse(InputProblem.NotPositive);
        }

        if (Shape.Minimum is { } minimum && value < minimum)
        {
            return InputVerdict.Refuse(InputProblem.BelowMinimum, minimum);
        }

        if (Shape.Maximum is { } maximum && value > maximum)
        {
            return InputVerdict.Refuse(InputProblem.AboveMaximum, maximum);
        }

        return InputVerdict.Accepted;
    }

    /// <inheritdoc />
    public bool TryRead(string text, out decimal value)
    {
        ArgumentNullException.ThrowIfNull(text);
        value = 0m;

        decimal number;

        // A field without expressions never evaluates a sum; text like "2*3" reaches the plain
        // parser and fails there.
        if (AllowsExpressions && AmountExpression.IsExpression(text))
        {
            // Evaluated at the precision the entry carries, so a sum is worth the same as the
            // figure these digits would make alone.
            if (!AmountExpression.TryEvaluate(text, _profile, Shape.AllowNegative, Shape.DecimalPlaces, out number))
            {
                return false;
            }
        }
        else if (!NumericInput.TryParse(text, _profile, out number))
        {
            return false;
        }

        // Accepting a figure with more decimals than the shape carries is how "0.0001" becomes
        // a rate, a cost, a charge.
        if (decimal.Round(number, Shape.DecimalPlaces) != number)
        {
            return false;
        }

        // A value with more whole digits than the shape allows is refused outright.
        if (Math.Abs(number) >= Pow10(Shape.MaximumWholeDigits))
        {
            return false;
        }

        value = number;
        return true;
    }

    /// <summary>
    /// Built by repeated multiplication so the power stays an exact decimal; the exponents used
    /// here are small enough not to overflow.
    /// </summary>
    private static decimal Pow10(int exponent)
    {
        var result = 1m;
        for (var step = 0; step < exponent; step++)
        {
            result *= 10m;
        }

        return result;
    }

    private static string Plain(decimal value, int places, FormatProfile profile)
    {
        // The '#' places drop trailing zeros: 12.50 renders as "12.5" and 12 as "12".
        var pattern = places == 0 ? "0" : "0." + new string('#', places);
        var text = value.ToString(pattern, CultureInfo.InvariantCulture);
        // The invariant culture writes '.', which is swapped for the profile's own separator;
        // grouping is never added here.
        return profile.DecimalSeparator != '.' ? text.Replace('.', profile.DecimalSeparator) : text;
    }
}
