using System;
using System.Collections.Generic;
using System.Globalization;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Catalog;

/// <summary>
/// The words for stored units in a sentence: a measure by its abbreviation (or its name), a unit
/// counted in pieces by its name in lower case, pluralised unless there is one of it. A code with
/// no definition stands in its own place.
/// </summary>
public sealed class PackUnitWords
{
    private readonly ILocaliser localiser;
    private readonly Dictionary<string, PackUnitNames> names = new(StringComparer.Ordinal);

    public PackUnitWords(ILocaliser localiser, IReadOnlyList<UnitDefinition> units)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(units);
        this.localiser = localiser;
        foreach (var unit in units)
        {
            names[unit.Code] = new PackUnitNames(unit.Abbreviation, unit.Name, unit.Class == UnitClass.Countable);
        }
    }

    /// <summary>The unit's name as the cashier reads it ("Piece", "Packet"); the code when unknown.</summary>
    public string NameOf(string unitCode) =>
        names.TryGetValue(unitCode ?? string.Empty, out var found) ? found.Name : unitCode ?? string.Empty;

    /// <summary>The unit's words for one of it.</summary>
    public string Singular(string unitCode) => Words(unitCode, singular: true);

    /// <summary>The unit's words, singular for exactly one.</summary>
    public string Words(string unitCode, bool singular) =>
        names.TryGetValue(unitCode ?? string.Empty, out var found)
            ? WordsOf(localiser, found, singular)
            : unitCode ?? string.Empty;

    /// <summary>The words for a unit whose names are known.</summary>
    public static string WordsOf(ILocaliser localiser, PackUnitNames unit, bool singular)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        if (!unit.Countable)
        {
            return unit.Abbreviation.Length > 0 ? unit.Abbreviation : unit.Name;
        }

        string lower = unit.Name.ToLower(CultureInfo.CurrentUICulture);
        if (singular)
        {
            return lower;
        }

        // The ending is tested on the lower-cased name, so "BOX" takes the sibilant form like "box".
        bool sibilant = lower.EndsWith('s') || lower.EndsWith('x') || lower.EndsWith('z')
            || lower.EndsWith("ch", StringComparison.Ordinal) || lower.EndsWith("sh", StringComparison.Ordinal);
        return localiser.Text(
            sibilant ? ProductsPageStringKeys.PluralSibilant : ProductsPageStringKeys.PluralRegular,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["unit"] = lower });
    }
}
