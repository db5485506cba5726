using TalroVia.Core.Editions;

namespace TalroVia.Application.CustomerDisplay;

/// <summary>
/// How each named preset positions the six switches that compose into it, and the
/// matching of a combination back to its preset name.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayPresets
{
    /// <summary>The preset tokens, in the order the settings screen lists them.</summary>
    public static readonly IReadOnlyList<string> Named = ["simple", "standard", "full"];

    /// <summary>
    /// The switches a named preset positions, in the record's own order; an
    /// unrecognized token yields the standard arrangement.
    /// </summary>
    public static (bool DiscountsOnLines, CustomerDisplayTaxMode Tax, bool UnitPrice, bool Savings, bool ItemCount, bool Customer)
        Of(string preset) => preset switch
        {
            "simple" => (false, CustomerDisplayTaxMode.Total, false, false, true, false),
            "full" => (true, CustomerDisplayTaxMode.Line, true, true, true, true),
            _ => (true, CustomerDisplayTaxMode.Total, true, true, true, false)
        };

    /// <summary>
    /// Which named preset these six switches position the display into, or
    /// <c>custom</c> for a combination no named preset offers.
    /// </summary>
    public static string Match(
        bool discountsOnLines, CustomerDisplayTaxMode tax,
        bool unitPrice, bool savings, bool itemCount, bool customer)
    {
        // The presets are tried in listing order and the first exact match on all six switches
        // wins, so two presets with identical switches would always report the earlier name. Logo,
        // scale, theme, layout and text settings never affect the match.
        foreach (var name in Named)
        {
            var of = Of(name);
            // Each preset is compared by its Of arrangement, so editing a tuple in Of changes what
            // Match reports. Of maps any unknown name to the standard tuple, so a name added to
            // Named without its own arm in Of matches only when the switches equal standard.
            if (of.DiscountsOnLines == discountsOnLines && of.Tax == tax
                && of.UnitPrice == unitPrice && of.Savings == savings
                && of.ItemCount == itemCount && of.Customer == customer)
            {
                return name;
            }
        }

        return "custom";
    }
}
