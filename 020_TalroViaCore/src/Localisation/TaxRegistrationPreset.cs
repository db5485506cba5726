namespace TalroVia.Core.Localisation;

/// <summary>
/// One country's notion of the number it puts on the face of an invoice.
/// </summary>
/// <param name="Label">What the page calls the setting.</param>
/// <param name="Kind">
/// What this number names — the Business ID, or a number of tax of one
/// country's kind.
/// </param>
/// <param name="Pattern">
/// A .NET regular expression the number must match.
/// </param>
/// <param name="Example">One well-formed number, shown as the field's placeholder.</param>
public sealed record TaxRegistrationPreset(
    string Label, TaxRegistrationKind Kind, string Pattern, string Example)
{
    /// <summary>
    /// Caps each match so a pattern prone to heavy backtracking cannot hang the check; running over
    /// throws RegexMatchTimeoutException instead of answering.
    /// </summary>
    private static readonly System.TimeSpan MatchBudget = System.TimeSpan.FromMilliseconds(250);

    /// <summary>Whether <paramref name="text"/> looks like one.</summary>
    /// <remarks>A true answer says the number's SHAPE, not that it was issued.</remarks>
    public bool HasRightShape(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Trimming lets a number entered with surrounding spaces still match.
        return System.Text.RegularExpressions.Regex.IsMatch(
            text.Trim(), Pattern,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            MatchBudget);
    }
}
