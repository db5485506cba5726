using TalroVia.Core.Formatting;

namespace TalroVia.Core.Input;

/// <summary>
/// Clock time, in the conventions the venue asked for — a 12-hour clock with *AM*/*PM*, or a
/// 24-hour clock — chosen once for the whole till.
/// </summary>
/// <remarks>
/// <see cref="TryRead"/> reads an already-typed value back out for the caller to combine with a
/// date.
/// </remarks>
public sealed class TimeRule : IInputRule
{
    public TimeRule(FormatProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        _profile = profile;
    }

    private readonly FormatProfile _profile;

    /// <summary>Whether the venue reads a clock as twelve hours with *AM*/*PM*, rather than twenty-four.</summary>
    public bool TwelveHourClock => _profile.TwelveHourClock;

    /// <summary>
    /// A time reports itself as free text; callers branching on the kind will treat it as such.
    /// </summary>
    public InputKind Kind => InputKind.FreeText;

    /// <inheritdoc />
    public int MaxLength => Longest;

    /// <summary>
    /// Twelve characters leaves room for something like "12:30:45 p.m"; anything longer is refused
    /// as it is typed.
    /// </summary>
    private const int Longest = 12;

    /// <inheritdoc />
    public bool Accepts(string proposed)
    {
        ArgumentNullException.ThrowIfNull(proposed);

        if (proposed.Length > MaxLength)
        {
            return false;
        }

        // Digits, separators and the letters of am and pm.
        foreach (var c in proposed)
        {
            // The letters are checked one at a time, not as "am" or "pm", so a nonsense order
            // passes here and is refused later in Validate.
            var known = InputText.IsDigit(c)
                        || c is ' ' or '.' or ':'
                        || char.ToLowerInvariant(c) is 'a' or 'm' or 'p';

            if (!known)
            {
                return false;
            }
        }

        return true;
    }

    public string SanitisePaste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);
        return InputText.Collapse(InputText.FoldDigits(InputText.ToSingleLine(pasted)));
    }

    public string Normalise(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var trimmed = text.Trim();
        // Text that does not parse is returned trimmed but otherwise as typed, so the cashier can
        // see and correct it.
        return TimeInput.TryParse(trimmed, _profile, out var time) ? Format(time) : trimmed;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Empty is fine here: a walk-up's reservation has no time, and refusing the blank would mean
    /// a nominal time that then travels with the booking.
    /// </remarks>
    public InputVerdict Validate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (text.Trim().Length == 0)
        {
            return InputVerdict.Accepted;
        }

        return TimeInput.TryParse(text, _profile, out _)
            ? InputVerdict.Accepted
            : InputVerdict.Refuse(InputProblem.NotATime);
    }

    /// <summary>Reads an already-normalised time back out of the text.</summary>
    public bool TryRead(string text, out TimeOnly time) => TimeInput.TryParse(text, _profile, out time);

    /// <summary>Renders a time in the venue's conventions.</summary>
    public string Format(TimeOnly time)
        => ValueFormat.LocalTime(new DateTimeOffset(Carrier.Add(time.ToTimeSpan()), TimeSpan.Zero), _profile);

    // A carrier date, never read: ValueFormat.LocalTime needs an instant.
    private static readonly DateTime Carrier = new(2000, 1, 1);
}
