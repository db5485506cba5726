using System.Globalization;
using TalroVia.Core.Input;

namespace TalroVia.Presentation.Localisation;

/// <summary>Turns a field-rule verdict's problem code into wording a person reads.</summary>
public static class InputMessages
{
    /// <summary>
    /// The string carrying a problem code, or <c>null</c> when the verdict is acceptable.
    /// </summary>
    public static ResourceKey? KeyFor(InputProblem problem) => problem switch
    {
        InputProblem.None => null,
        InputProblem.Required => InputStringKeys.Required,
        InputProblem.NotANumber => InputStringKeys.NotANumber,
        InputProblem.Negative => InputStringKeys.Negative,
        InputProblem.Zero => InputStringKeys.Zero,
        InputProblem.BelowMinimum => InputStringKeys.BelowMinimum,
        InputProblem.AboveMaximum => InputStringKeys.AboveMaximum,
        InputProblem.TooLong => InputStringKeys.TooLong,
        InputProblem.TooShort => InputStringKeys.TooShort,
        InputProblem.WrongLength => InputStringKeys.WrongLength,
        InputProblem.CheckDigitMismatch => InputStringKeys.CheckDigitMismatch,
        InputProblem.NotEncodable => InputStringKeys.NotEncodable,
        InputProblem.NotAPhone => InputStringKeys.NotAPhone,
        InputProblem.NotAPakistaniMobile => InputStringKeys.NotAPakistaniMobile,
        InputProblem.NotACnic => InputStringKeys.NotACnic,
        InputProblem.NotNtnShape => InputStringKeys.NotNtnShape,
        InputProblem.NotStrnShape => InputStringKeys.NotStrnShape,
        InputProblem.NotAnEmail => InputStringKeys.NotAnEmail,
        InputProblem.UsernameHasWhitespace => InputStringKeys.UsernameHasWhitespace,
        InputProblem.PinTooShort => InputStringKeys.PinTooShort,
        InputProblem.PinNotNumeric => InputStringKeys.PinNotNumeric,
        InputProblem.PasswordTooShort => InputStringKeys.PasswordTooShort,
        InputProblem.NotADate => InputStringKeys.NotADate,
        InputProblem.NotATime => InputStringKeys.NotATime,
        InputProblem.DateOutOfRange => InputStringKeys.DateOutOfRange,
        InputProblem.ImeiLength => InputStringKeys.ImeiLength,
        InputProblem.NotAMacAddress => InputStringKeys.NotAMacAddress,
        InputProblem.RepeatedCode => InputStringKeys.RepeatedCode,
        InputProblem.MobileIncomplete => InputStringKeys.MobileIncomplete,
        InputProblem.PasswordsDoNotMatch => InputStringKeys.PasswordsDoNotMatch,
        InputProblem.PinsDoNotMatch => InputStringKeys.PinsDoNotMatch,
        _ => throw new ArgumentOutOfRangeException(nameof(problem), problem,
            "No message is defined for this input problem.")
    };

    /// <summary>
    /// The finished message, in the active language, or <c>null</c> when the verdict is acceptable.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The problem carries its numbers, so the message is built from the verdict
    /// and the limit the rule was given - never parsed out of the English.
    /// </para>
    /// <para>
    /// Without a formatter, a decimal limit is shown as the domain computed it: <c>0</c> stays
    /// <c>0</c>, <c>5</c> stays <c>5</c>, with no culture and no grouping.
    /// </para>
    /// </remarks>
    /// <param name="formatNumber">How the screen that asked shows a decimal limit, when it has its own way.</param>
    public static string? Text(
        ILocaliser localiser,
        InputVerdict verdict,
        Func<decimal, string>? formatNumber = null)
    {
        // Checked first, so a missing localiser fails here even when the verdict has no problem
        // and no text would be made.
        ArgumentNullException.ThrowIfNull(localiser);

        // None gives no key, so an acceptable verdict returns null and builds no arguments.
        if (KeyFor(verdict.Problem) is not ResourceKey key)
        {
            return null;
        }

        // Ordinal comparison keeps the placeholder names exact, so "limit" never matches "Limit".
        var arguments = new Dictionary<string, string>(StringComparer.Ordinal);

        if (verdict.Limit is decimal limit)
        {
            // The screen's own formatter wins. Otherwise the limit is written in the invariant
            // culture: 1234.5 becomes "1234.5", with no grouping and a point as the decimal sign
            // whatever the language.
            arguments["limit"] = formatNumber?.Invoke(limit)
                ?? limit.ToString(CultureInfo.InvariantCulture);
        }

        if (verdict.Length is int length)
        {
            // The length is always written in invariant digits. The placeholder it fills is named
            // "length".
            arguments["length"] = length.ToString(CultureInfo.InvariantCulture);
        }

        // With no numbers to fill in, the plain lookup is used, so strings without placeholders
        // are never run through argument filling.
        return arguments.Count is 0
            ? localiser.Text(key)
            : localiser.Text(key, arguments);
    }
}
