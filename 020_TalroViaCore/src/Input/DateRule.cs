using TalroVia.Core.Formatting;

namespace TalroVia.Core.Input;

/// <summary>
/// A calendar date typed in the profile's format, optionally bounded by an
/// earliest and a latest day.
/// </summary>
public sealed class DateRule : IInputRule
{
    public DateRule(FormatProfile profile, DateOnly? earliest = null,
        DateOnly? latest = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profile = profile;
        _earliest = earliest;
        _latest = latest;
    }

    public InputKind Kind => InputKind.Date;

    public FormatProfile Profile => _profile;
    private readonly FormatProfile _profile;

    public DateOnly? Earliest => _earliest;
    private readonly DateOnly? _earliest;

    public DateOnly? Latest => _latest;
    private readonly DateOnly? _latest;

    /// <summary>
    /// One cap shared by keystrokes, paste and blur, per IInputRule.
    /// </summary>
    public int MaxLength => 24;

    /// <summary>
    /// Digits, the space, dash, dot and slash separators, and letters.
    /// </summary>
    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        if (proposed.Length > MaxLength)
            return false;

        foreach (var c in proposed)
        {
            // Letters let month names through; the date parser decides
            // whether they name one.
            if (!InputText.IsDigit(c) && c is not (' ' or '-' or '.' or '/')
                && !char.IsAsciiLetter(c))
            {
                return false;
            }
        }

        return true;
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);
        // Line breaks go first, then digits fold, then runs of spaces collapse, so a pasted
        // multi-line date becomes one spaced line.
        return InputText.Collapse(InputText.FoldDigits(InputText.ToSingleLine(pasted)));
    }

    /// <summary>
    /// Trimmed, and a readable date rewritten as the profile's business
    /// date.
    /// </summary>
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        // Text that does not parse is left trimmed but unchanged, so Validate can still report it.
        return DateInput.TryParse(trimmed, _profile, out var day)
            ? ValueFormat.BusinessDate(day, _profile)
            : trimmed;
    }

    /// <summary>
    /// Empty is not an error. Otherwise the text must be the profile's date
    /// and fall inside the window.
    /// </summary>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Whitespace alone counts as empty and is accepted.
        if (text.Trim().Length == 0)
            return InputVerdict.Accepted;

        if (!TryRead(text, out var when))
            return InputVerdict.Refuse(InputProblem.NotADate);

        // Both bounds are inclusive: a day equal to the earliest or latest passes.
        if (_earliest is { } earliest && when < earliest)
            return InputVerdict.Refuse(InputProblem.DateOutOfRange);

        if (_latest is { } latest && when > latest)
            return InputVerdict.Refuse(InputProblem.DateOutOfRange);

        return InputVerdict.Accepted;
    }

    public bool TryRead(string text, out DateOnly day)
        => DateInput.TryParse(text, _profile, out day);
}
