/*
 * Renders a quantity as its plainly formatted number, a space and the localised unit words, using
 * the singular only when the value is exactly 1.
 */
using TalroVia.Core.Formatting;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalroVia.Presentation.Catalog;

public static class QuantityInSentence
{
    private static readonly Dictionary<string, PackUnitNames> Shipped =
        ShippedUnits.All.ToDictionary(unit => unit.Code,
            unit => new PackUnitNames(unit.Abbreviation, unit.Name, unit.Class == UnitClass.Countable), StringComparer.Ordinal);

    public static string Say(ILocaliser localiser, IValueFormatter formatter, Quantity quantity, PackUnitNameSource? names = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        var code = quantity.Unit.Code;
        // A supplied names source wins unless it returns null; then the shipped table applies; an
        // unknown code becomes its own name, with no abbreviation, counted as countable.
        var resolved = names?.Invoke(code) ?? (Shipped.TryGetValue(code, out var shipped) ? shipped : new PackUnitNames(string.Empty, code, true));
        return formatter.QuantityPlain(quantity) + " " + PackUnitWords.WordsOf(localiser, resolved, quantity.ToDecimal() == 1m);
    }
}
