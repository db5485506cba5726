using System.Globalization;
using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>Proportional sizing for customer-display headlines and captions.</summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayTextSizes
{
    /// <summary>Smallest allowed percentage (60% = −40% from reference).</summary>
    public const int MinimumPercent = 60;

    /// <summary>Largest allowed percentage (200% = +100% from reference).</summary>
    public const int MaximumPercent = 200;

    /// <summary>Resolves a stored percentage, folding anything unreadable back to 100%.</summary>
    public static int Resolve(string? stored) =>
        int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent)
            ? Math.Clamp(percent, MinimumPercent, MaximumPercent)
            : 100;
}
