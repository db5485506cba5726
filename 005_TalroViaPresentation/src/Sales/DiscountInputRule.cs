/*
 * Parses and checks discount text by splitting off a trailing percent sign and passing the number
 * before it to one of two numeric rules. The percent rule is used when this rule is in percentage
 * mode or the text carries the sign; otherwise the money rule is used. Every entry point runs the
 * same Split then RuleFor pair. The paste and normalise paths add the sign back only when they
 * produced some text.
 */
namespace TalroVia.Presentation.Sales;

using System;

using TalroVia.Core.Input;

/// <summary>
/// Reads a discount typed either as an amount or, with a trailing percent sign, as a percentage.
/// </summary>
internal sealed class DiscountInputRule : IInputRule
{
    private readonly NumericRule _money;
    private readonly NumericRule _percent;

    public DiscountInputRule(NumericRule money, NumericRule percent, bool isPercentage)
    {
        ArgumentNullException.ThrowIfNull(money);
        ArgumentNullException.ThrowIfNull(percent);
        _money = money;
        _percent = percent;
        IsPercentage = isPercentage;
    }

    public bool IsPercentage { get; }

    /// <summary>
    /// Kind follows only the mode flag, not any sign typed in the current text.
    /// </summary>
    public InputKind Kind => IsPercentage ? InputKind.Percentage : InputKind.Money;

    /// <summary>The longer of the two rules, plus room for the percent sign.</summary>
    public int MaxLength => Math.Max(_money.MaxLength, _percent.MaxLength) + 1;

    public DiscountInputRule WithPercentage(bool isPercentage)
    {
        // Reuses this instance when the mode already matches; otherwise it builds a new rule over
        // the same two numeric rules.
        return isPercentage == IsPercentage ? this : new DiscountInputRule(_money, _percent, isPercentage);
    }

    public bool TryRead(string text, out decimal value, out bool isPercentage)
    {
        // Trims before and after splitting, so " 12 % " is read as "12" with the sign.
        var (number, signed) = Split(text.Trim());
        // Either the mode or the sign makes the result a percentage: "10%" in money mode gives
        // value 10 and isPercentage true.
        isPercentage = IsPercentage | signed;
        return RuleFor(signed).TryRead(number.Trim(), out value);
    }

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        // Not trimmed, so keystroke checks see the proposed text exactly as typed.
        var (number, signed) = Split(proposed);
        // A lone "%" is refused, since there is no number for the sign to follow.
        if (signed && number.Length == 0)
        {
            return false;
        }

        return RuleFor(signed).Accepts(number);
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);
        var (number, signed) = Split(pasted.Trim());
        var cleaned = RuleFor(signed).SanitisePaste(number);
        // The sign is appended only when cleaning left something, so a bare "%" is never returned.
        return signed && cleaned.Length > 0 ? cleaned + "%" : cleaned;
    }

    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var (number, signed) = Split(text.Trim());
        var normalised = RuleFor(signed).Normalise(number);
        return signed && normalised.Length > 0 ? normalised + "%" : normalised;
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var (number, signed) = Split(text.Trim());
        // The verdict comes only from the chosen numeric rule, which never sees the sign.
        return RuleFor(signed).Validate(number);
    }

    /// <summary>Separates a trailing percent sign from the number before it.</summary>
    private static (string Number, bool Signed) Split(string text)
    {
        if (!text.EndsWith('%'))
        {
            return (text, false);
        }

        // Drops the sign, then any spaces before it: "15 %" gives ("15", true).
        return (text[..^1].TrimEnd(), true);
    }

    private NumericRule RuleFor(bool signed)
    {
        // Non-short-circuit | on two bools gives the same result as ||.
        return IsPercentage | signed ? _percent : _money;
    }
}
