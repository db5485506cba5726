using System.Globalization;

using TalroVia.Core.Formatting;

namespace TalroVia.Core.Input;

/// <summary>
/// A card-expiry month. Besides the profile's date, the text may be a
/// month-only reading, which is pinned to the last day of its month.
/// </summary>
public sealed class ExpiryDateRule : IInputRule
{
    private readonly DateRule _date;

    public ExpiryDateRule(FormatProfile profile, DateOnly? earliest = null, DateOnly? latest = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profile = profile;
        _earliest = earliest;
        _latest = latest;
        // The inner date rule supplies keystroke, paste and length handling; only reading and
        // validation are widened here.
        _date = new DateRule(profile, earliest, latest);
    }

    public InputKind Kind => InputKind.Date;

    public FormatProfile Profile => _profile;
    private readonly FormatProfile _profile;

    public DateOnly? Earliest => _earliest;
    private readonly DateOnly? _earliest;

    public DateOnly? Latest => _latest;
    private readonly DateOnly? _latest;

    public int MaxLength => _date.MaxLength;

    public bool Accepts(string proposed) => _date.Accepts(proposed);

    public string SanitisePaste(string pasted) => _date.SanitisePaste(pasted);

    /// <summary>
    /// Trimmed, and a readable date or month rewritten as the profile's
    /// business date.
    /// </summary>
    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        return TryRead(trimmed, out var day)
            ? ValueFormat.BusinessDate(day, _profile)
            : trimmed;
    }

    /// <summary>
    /// Empty is not an error. The profile's date reading or one of the
    /// month-only forms, then the optional window.
    /// </summary>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (text.Trim().Length == 0)
            return InputVerdict.Accepted;

        if (!TryRead(text, out var day))
            return InputVerdict.Refuse(InputProblem.NotADate);

        if (_earliest is { } earliest && day < earliest)
            return InputVerdict.Refuse(InputProblem.DateOutOfRange);

        return _latest is { } latest && day > latest
            ? InputVerdict.Refuse(InputProblem.DateOutOfRange)
            : InputVerdict.Accepted;
    }

    public bool TryRead(string text, out DateOnly day)
    {
        // A full date in the profile's format wins; the month-only forms are tried only after it
        // fails.
        if (DateInput.TryParse(text, _profile, out day))
            return true;

        day = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Digits are folded and spaces collapsed first so the exact formats see "3/27" rather than
        // Arabic-Indic digits or doubled spaces.
        if (!DateOnly.TryParseExact(
                InputText.Collapse(InputText.FoldDigits(text)),
                MonthOnly,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var printed))
        {
            return false;
        }

        // The expiry holds through its whole month, so "2/24" becomes 29 February 2024.
        day = new DateOnly(printed.Year, printed.Month, DateTime.DaysInMonth(printed.Year, printed.Month));
        return true;
    }

    /// <summary>
    /// Names in "MMM" and "MMMM" are matched against the invariant culture's English month names.
    /// </summary>
    private static readonly string[] MonthOnly =
    [
        "M/yy", "M/yyyy", "M-yy", "M-yyyy", "M.yy", "M.yyyy",
        "MMM yy", "MMM yyyy", "MMMM yyyy",
    ];
}
