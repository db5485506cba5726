using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Catalog;

namespace TalroVia.Composition;

/// <summary>
/// Thread-safe unit-code → purchase-unit-name lookup the <see cref="PurchaseMaterialiser"/>
/// consults to derive a pack’s purchase-unit name from its existing base-unit fields alone —
/// no extra IO. Replaced from whichever thread resets the catalogue, hence the immutable
/// snapshot swapped under a volatile field. Empty means a pack’s name is simply unavailable
/// (the base-unit name still stands).
/// </summary>
internal sealed class PurchaseUnitNameCache
{
    /// <summary>
    /// Readers take the reference once per lookup, so a swap mid-read never mixes two catalogues;
    /// the dictionary itself is never mutated after publication.
    /// </summary>
    private volatile Dictionary<string, PackUnitNames> snapshot =
        new(StringComparer.Ordinal);

    /// <summary>
    /// A null code is looked up as the empty string instead of throwing, and an unknown code yields
    /// null.
    /// </summary>
    internal PackUnitNames? NamesOf(string code) =>
        snapshot.TryGetValue(code ?? string.Empty, out var names) ? names : null;

    /// <summary>
    /// ToDictionary throws on duplicate codes, so a catalogue repeating a code leaves the previous
    /// snapshot in place.
    /// </summary>
    internal void Replace(IReadOnlyList<UnitDefinition> units) =>
        snapshot = units.ToDictionary(
            unit => unit.Code,
            unit => new PackUnitNames(unit.Abbreviation, unit.Name,
                unit.Class == UnitClass.Countable),
            StringComparer.Ordinal);
}
