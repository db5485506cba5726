using System.Globalization;
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// The shop logo's size on the customer display, as a percentage.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayLogoSizes
{
    /// <summary>Smallest allowed percentage.</summary>
    public const int MinimumPercent = 50;

    /// <summary>Largest allowed percentage.</summary>
    public const int MaximumPercent = 300;

    /// <summary>Resolves a stored percentage, folding anything unreadable back to 100%.</summary>
    public static int Resolve(string? stored) =>
        int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent)
            ? Math.Clamp(percent, MinimumPercent, MaximumPercent)
            : 100;
}
