using TalroVia.Core.Input;

namespace TalroVia.Presentation.Sales;

/// <summary>
/// The cart's discount column. One cell, two meanings: a bare figure is money, a trailing "%"
/// is a percentage. The cell decides between the two rules by what the text says.
/// </summary>
internal sealed class DiscountInputRule : IInputRule
{
    private readonly NumericRule _money;
    private readonly NumericRule _percent;

    /// <summary>
    /// Both rules are required; which one applies is chosen per call from the hint and the typed
    /// sign.
    /// </summary>
    public DiscountInputRule(NumericRule money, NumericRule percent, bool isPercentage)
    {
        ArgumentNullException.ThrowIfNull(money);
        ArgumentNullException.ThrowIfNull(percent);

        _money = money;
        _percent = percent;
        IsPercentage = isPercentage;
    }

    public bool IsPercentage { get; }

    public InputKind Kind => IsPercentage ? InputKind.Percent : InputKind.Money;

    /// <remarks>
    /// One past the wider allowance, because the sign is the thing that makes this cell differ.
    /// </remarks>
    public int MaxLength => Math.Max(_money.MaxLength, _percent.MaxLength) + 1;

    /// <summary>
    /// Returns the same instance when nothing changes, so callers can compare by reference to skip
    /// a rebuild.
    /// </summary>
    public DiscountInputRule WithPercentage(bool isPercentage) =>
        isPercentage == IsPercentage ? this : new DiscountInputRule(_money, _percent, isPercentage);

    /// <summary>Parses <paramref name="text"/>; <paramref name="isPercentage"/> may flip to <see langword="true"/>.</summary>
    public bool TryRead(string text, out decimal value, out bool isPercentage)
    {
        // A trailing "%" on text like "12.5 %" yields body "12.5" with signed set, so the percent
        // rule reads it even when the hint was money.
        var (body, signed) = Split(text);
        // The sign can only turn a percentage on; a cell already hinted as percentage stays one
        // without it.
        isPercentage = IsPercentage || signed;

        return RuleFor(signed).TryRead(body.Trim(), out value);
    }

    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        var (body, signed) = Split(proposed);

        // A lone "%" is refused: the sign needs at least one character of figure before it.
        return (!signed || body.Length > 0) && RuleFor(signed).Accepts(body);
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        // Trimmed first so a paste ending in "% " still counts as signed.
        var (body, signed) = Split(pasted.Trim());
        var digits = RuleFor(signed).SanitisePaste(body);

        // An empty figure drops the sign too, so a paste of just "%" comes back empty rather than
        // as a bare sign.
        return signed && digits.Length > 0 ? digits + "%" : digits;
    }

    /// <remarks>
    /// Normalises the figure and NEVER the sign: "50%" must not come back as a naked "50"
    /// one render later, or every keystroke after the percentage lands in the money rule.
    /// </remarks>
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var (body, signed) = Split(text.Trim());
        var digits = RuleFor(signed).Normalise(body);

        return signed && digits.Length > 0 ? digits + "%" : digits;
    }

    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var (body, signed) = Split(text.Trim());
        return RuleFor(signed).Validate(body);
    }

    /// <summary>Peels the sign off the end, returning what the rest of it says.</summary>
    private static (string Body, bool Signed) Split(string text) => text.EndsWith('%')
        ? (text[..^1].TrimEnd(), true)
        : (text, false);

    /// <summary>Once the sign is typed the value cannot be anything but a percentage, whatever the hint said.</summary>
    private NumericRule RuleFor(bool signed) => IsPercentage || signed ? _percent : _money;
}
