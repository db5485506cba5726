using System.Diagnostics.CodeAnalysis;

using TalroVia.Core.Formatting;

namespace TalroVia.Core.Input;

/// <summary>
/// Arithmetic over the amount column: <c>5000*4</c>, <c>1000+200</c>,
/// <c>200/2</c>, <c>2000-200</c>, and the till's percent shortcut
/// <c>6500*10%</c>. Multiplication and division bind tighter than addition
/// and subtraction. A percentage that makes up a whole term after a plus or
/// a minus means per cent of the running total, so <c>20000-10%</c> is
/// eighteen thousand; elsewhere it is its number divided by a hundred.
/// </summary>
public static class AmountExpression
{
    /// <summary>
    /// Decimal places an operand may carry while it is typed.
    /// </summary>
    public const int OperandPlaces = 6;

    /// <summary>
    /// An operator this grammar recognises: multiplication, addition,
    /// subtraction and division. The percent sign is separate because it
    /// <em>follows</em> its number rather than standing between two.
    /// </summary>
    public static bool IsOperator(char c) => c is '*' or '+' or '-' or '/';

    /// <summary>
    /// Whether the typed text <em>is</em> an expression -- a percent sign or
    /// an operator, where a minus counts only past the first character --
    /// rather than a number. Pure shape, no parsing.
    /// </summary>
    public static bool IsExpression(string text)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c is '%' or '*' or '+' or '/' || (c == '-' && i > 0))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether the text so far could still become a valid expression. Every
    /// operand must itself pass NumericKeystroke -- whole digits capped by
    /// <see cref="NumericShape.MaximumWholeDigits"/>, at most
    /// <see cref="OperandPlaces"/> decimals -- and no operand may be empty:
    /// an operator receives what precedes it, so <c>5000*</c> is accepted
    /// (the second operand is being typed) while a lone <c>*</c> is not.
    /// </summary>
    /// <param name="proposed">The field's value with the keystroke applied.</param>
    /// <param name="profile">The till's numeric format.</param>
    /// <param name="shape">The field's shape; its decimals are overridden.</param>
    public static bool Accepts(string proposed, FormatProfile profile, NumericShape shape)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(shape);

        var operand = new NumericShape(OperandPlaces, shape.MaximumWholeDigits, false, true, null, null);
        // A leading minus is the field's own sign only when the shape allows negatives; otherwise
        // it falls to the operator branch and, standing first, is refused.
        var start = proposed.Length > 0 && proposed[0] == '-' && shape.AllowNegative ? 1 : 0;
        var hadPercent = false;

        for (var i = start; i < proposed.Length; i++)
        {
            var c = proposed[i];

            if (IsOperator(c))
            {
                // An operator with nothing before it is refused, except straight after a percent,
                // where the operand was already closed and checked.
                if (i == start && !hadPercent)
                    return false;
                // The operand just ended is checked as a complete number before the next one
                // starts; "5000*4" checks "5000" here and "4" at the end.
                if (!hadPercent && !NumericKeystroke.Accepts(proposed[start..i], profile, operand))
                    return false;
                start = i + 1;
                hadPercent = false;
                continue;
            }

            if (c == '%')
            {
                // A percent must close a non-empty operand that passes on its own, and cannot
                // follow another percent, so "10%%" and "*%" are refused.
                if (!hadPercent && i != start
                    && NumericKeystroke.Accepts(proposed[start..i], profile, operand))
                {
                    start = i + 1;
                    hadPercent = true;
                    continue;
                }
                return false;
            }

            // After a percent only an operator may come; a digit straight after "10%" is refused.
            if (hadPercent)
                return false;
        }

        // The trailing operand may still be empty while it is typed, so "5000*" passes if the
        // keystroke check accepts an empty operand.
        return hadPercent || NumericKeystroke.Accepts(proposed[start..], profile, operand);
    }

    /// <summary>
    /// Evaluates the text to a value rounded at <paramref name="places"/> --
    /// multiplication and division bind tighter than addition and
    /// subtraction, and a percentage term means per cent of the running
    /// total. False when the text is not a well-formed expression, divides
    /// by zero or overflows.
    /// </summary>
    public static bool TryEvaluate(string text, FormatProfile profile, bool allowNegative, int places, out decimal value)
    {
        ArgumentNullException.ThrowIfNull(profile);
        value = default;
        if (string.IsNullOrWhiteSpace(text)
            || !TryTokenise(text.Trim(), profile, allowNegative, out var tokens))
        {
            return false;
        }

        try
        {
            var at = 0;
            // The first term gets no running total, so a leading "10%" is simply 0.1, not a share
            // of anything.
            if (!TryTerm(tokens, ref at, null, out var total))
                return false;

            while (at < tokens.Count)
            {
                var op = tokens[at++].Operator;
                // TryTerm consumes every multiplication and division, so anything left must be a
                // plus or a minus; any other operator makes the text malformed.
                if (op is not ('+' or '-') || !TryTerm(tokens, ref at, total, out var term))
                    return false;

                total = op == '+' ? total + term : total - term;
            }

            // Rounding happens once, after the whole sum, so intermediate quotients keep full
            // decimal precision; negative places are treated as zero.
            value = decimal.Round(total, Math.Max(0, places), MidpointRounding.AwayFromZero);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// One item of an expression: an operand that may carry a per-cent sign,
    /// or an operator.
    /// </summary>
    private readonly record struct Item(decimal Number, bool Percent, char Operator)
    {
        public bool IsOperator => Operator != '\0';

        public static Item OfNumber(decimal number, bool percent)
            => new(number, percent, '\0');

        public static Item OfOperator(char op) => new(0, false, op);
    }

    /// <summary>
    /// Multiplications and divisions of one term, accumulating until the
    /// next plus or minus.
    /// </summary>
    private static bool TryTerm(List<Item> items, ref int at, decimal? runningTotal, out decimal term)
    {
        term = 0m;
        if (at >= items.Count || items[at].IsOperator)
            return false;

        var (first, firstPercent, _) = items[at++];
        var number = first;
        var numberPercent = firstPercent;
        var firstTerm = true;

        // Precedence: this loop folds every "*" and "/" into one term before control returns to
        // the plus/minus loop, e.g. "1000+200*2" gives 1400.
        while (at < items.Count && items[at].Operator is '*' or '/')
        {
            var op = items[at++].Operator;
            if (at >= items.Count || items[at].IsOperator)
                return false;

            var (next, nextPercent, _) = items[at++];
            var right = nextPercent ? next / 100m : next;
            // Division by zero, including by "0%", is refused here rather than letting decimal
            // throw.
            if (op == '/' && right == 0m)
                return false;

            // Once the term is a product or quotient its leading percent is applied as plain
            // division, so "6500*10%" is 650 and never a share of the running total.
            if (firstTerm)
            {
                number = numberPercent ? number / 100m : number;
                numberPercent = false;
                firstTerm = false;
            }
            number = op == '*' ? number * right : number / right;
        }

        // Only a lone operand keeps its percent flag; for "20000-10%" the term becomes 20000 *
        // 0.10 = 2000, giving 18000.
        if (firstTerm)
            number = first;

        term = numberPercent && runningTotal is { } total
            ? total * (number / 100m)
            : numberPercent ? number / 100m : number;
        return true;
    }

    /// <summary>
    /// Splits the text into operands and operators. The sign convention
    /// matches NumericKeystroke: a hyphen is an operator wherever it stands
    /// except leading the field, where it is the negation.
    /// </summary>
    private static bool TryTokenise(string text, FormatProfile profile, bool allowNegative, [NotNullWhen(true)] out List<Item>? items)
    {
        items = null;
        var tokens = new List<Item>();
        var start = 0;
        var pending = false;

        // Only a leading hyphen on a field that allows negatives negates its operand; elsewhere a
        // hyphen is an operator.
        if (text[0] == '-' && allowNegative)
        {
            pending = true;
            start = 1;
        }

        for (var i = start; i <= text.Length; i++)
        {
            var end = i == text.Length;
            var c = end ? ' ' : text[i];

            if (!end && !IsOperator(c) && c != '%')
                continue;

            var operand = text[start..i];
            // Operands are unsigned: whitespace inside, an empty operand or a parsed negative
            // number all reject the text.
            if (operand.Length == 0 || operand.Any(char.IsWhiteSpace)
                || !NumericInput.TryParse(operand, profile, out var number) || number < 0m)
            {
                return false;
            }

            var percent = !end && c == '%';
            tokens.Add(Item.OfNumber(pending ? -number : number, percent));
            pending = false;

            // A percent sign ends its operand; only an operator may follow it.
            if (percent)
            {
                // Skips past the percent sign so the character after it is the one checked.
                i++;
                if (i < text.Length && !IsOperator(text[i]))
                    return false;
            }

            if (i >= text.Length)
                break;

            tokens.Add(Item.OfOperator(text[i]));
            start = i + 1;
            // A trailing operator leaves no operand to evaluate, so "5000*" parses as false even
            // though Accepts lets it through while it is typed.
            if (start >= text.Length)
                return false;
        }

        items = tokens;
        return tokens.Count > 0;
    }
}
