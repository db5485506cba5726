using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// An amount on the customer display, split into its digits and its
/// currency mark, with whether the mark goes before the digits.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record CustomerDisplayMoney(
    string Digits, string Mark, bool MarkBefore)
{
    /// <summary>The display before the first one arrives.</summary>
    public static CustomerDisplayMoney Empty { get; }
        = new(string.Empty, string.Empty, MarkBefore: true);
}
