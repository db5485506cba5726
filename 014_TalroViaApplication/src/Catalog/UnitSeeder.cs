using System.Collections.Immutable;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

/// <summary>Outcome of seeding the shipped unit backbone — additive only, never an edit.</summary>
public readonly record struct UnitSeedResult(int Added, int AlreadyPresent);

/// <summary>
/// Idempotent, additive-only unit backbone setup: every wanted unit, plus the base unit of each
/// derived one, is added unless the store already holds its code. Base units are added first.
/// </summary>
public sealed class UnitSeeder
{
    private readonly IUnitStore units;

    public UnitSeeder(IUnitStore units)
    {
        ArgumentNullException.ThrowIfNull(units);
        this.units = units;
    }

    public UnitSeedResult Seed() => Seed(ShippedUnits.All);

    /// <summary>Exposed narrowly for tests — the base/derived decomposition logic.</summary>
    public UnitSeedResult Seed(IReadOnlyList<UnitDefinition> wanted)
    {
        ArgumentNullException.ThrowIfNull(wanted);
        int added = 0;
        int alreadyPresent = 0;
        // Base units of derived entries are pulled from the shipped set, so a test list naming
        // only derived units still gets their bases; a base code absent there is dropped by
        // OfType.
        foreach (UnitDefinition unit in wanted.Concat(
                     wanted.Where(unit => !unit.IsBase)
                         .Select(unit => ShippedUnits.ByCode(unit.BaseCode))
                         .OfType<UnitDefinition>())
                 .DistinctBy(unit => unit.Code, StringComparer.Ordinal)
                 .OrderByDescending(candidate => candidate.IsBase))
        {
            // Only the code is compared; an existing unit with different details is counted as
            // present and left unchanged.
            if (units.Find(unit.Code) != null)
            {
                alreadyPresent++;
                continue;
            }

            units.Add(unit);
            added++;
        }
        return new UnitSeedResult(added, alreadyPresent);
    }
}
