using TalroVia.Application.Interchange.Products;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Library;

/// <summary>The pack sizes one library item resolves to, worked out once so the item import and the catalogue-product add agree.</summary>
[EditionFeature(Feature.WarehouseSync)]
internal static class LibraryPackSizeRules
{
    /// <summary>Starts from the sizes the file states and applies the corrected ones. Fails when a correction names a unit the file does not state, repeats a unit or is no valid factor; when two units end up with one size or the units change their order by size; or when a box over its strip, or a carton over its box, was an exact count before the correction and is not after it.</summary>
    internal static bool TryResolve(
        LibraryItemRows cells,
        IReadOnlyDictionary<string, long>? corrected,
        out IReadOnlyDictionary<string, long> effective)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var packs = LibraryRowBuilder.PacksOf(cells);

        // The first stated size of a unit wins and later repeats are ignored, matching names
        // without regard to case.
        var stated = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (unit, stock) in packs)
        {
            stated.TryAdd(unit, stock);
        }

        // With no corrections the stated sizes are returned unchanged, with no order or count
        // checks.
        effective = stated;
        if (corrected == null || corrected.Count == 0)
        {
            return true;
        }

        var derived = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var (unit, size) in corrected)
        {
            // The corrections are all checked before any is applied, so a failure leaves effective
            // holding the stated sizes.
            if (!stated.ContainsKey(unit) || !derived.TryAdd(unit, size) || !PackLevel.IsValidFactor(size))
            {
                return false;
            }
        }

        var resolved = new Dictionary<string, long>(stated, StringComparer.OrdinalIgnoreCase);
        foreach (var (unit, size) in derived)
        {
            resolved[unit] = size;
        }

        // Two units sharing one size would make the ladder order ambiguous, and the order is
        // compared with equal sizes broken by name, so both must hold.
        if (resolved.Values.Distinct().Count() != resolved.Count || !SameOrder(stated, resolved))
        {
            return false;
        }

        foreach (var unit in resolved.Keys)
        {
            // Only box-over-strip and carton-over-box pairs are checked; a strip or any other unit
            // has no parent here, so kin stays null and the unit is skipped.
            var kin = PackLadder.IsBox(unit)
                ? Find(resolved.Keys, PackLadder.IsStrip)
                : PackLadder.IsCarton(unit)
                    ? Find(resolved.Keys, PackLadder.IsBox)
                    : null;
            // The check runs only when the stated sizes divided exactly, so a file whose own sizes
            // never divided is not rejected for staying that way.
            if (kin != null && PackLadder.TryCountOf(stated[unit], stated[kin], out _)
                && !PackLadder.TryCountOf(resolved[unit], resolved[kin], out _))
            {
                return false;
            }
        }

        effective = resolved;
        return true;
    }

    /// <summary>The size of a pack unit: from the resolved sizes when there are any, else from the file's own cells.</summary>
    internal static int? FactorOf(
        LibraryItemRows cells,
        string packUnit,
        IReadOnlyDictionary<string, long>? effective,
        ImportEditionView view)
    {
        // An empty resolved set still takes this branch and yields null rather than falling back
        // to the file's cells.
        if (effective != null)
        {
            return effective.TryGetValue(packUnit, out var size) && PackLevel.IsValidFactor(size)
                ? (int)size
                : null;
        }

        return LibraryRowBuilder.PackFactorOf(cells, packUnit, view);
    }

    private static string? Find(IEnumerable<string> units, Func<string, bool> isKind)
    {
        return units.FirstOrDefault(isKind);
    }

    private static bool SameOrder(IReadOnlyDictionary<string, long> before, IReadOnlyDictionary<string, long> after)
    {
        return before.OrderBy(each => each.Value).ThenBy(each => each.Key, StringComparer.OrdinalIgnoreCase)
            .Select(each => each.Key)
            .SequenceEqual(after.OrderBy(each => each.Value).ThenBy(each => each.Key, StringComparer.OrdinalIgnoreCase)
                .Select(each => each.Key), StringComparer.OrdinalIgnoreCase);
    }
}
