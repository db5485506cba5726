using System.Globalization;
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// The customer display's chrome scale, as a percentage.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayScales
{
    /// <summary>Smallest allowed percentage.</summary>
    public const int MinimumPercent = 25;

    /// <summary>Largest allowed percentage.</summary>
    public const int MaximumPercent = 150;

    /// <summary>
    /// Resolves a stored percentage, folding anything unreadable back to 100% and
    /// pulling an out-of-range number onto the nearest end the slider allows.
    /// </summary>
    public static int Resolve(string? stored) =>
        int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent)
            ? Math.Clamp(percent, MinimumPercent, MaximumPercent)
            : 100;
}
