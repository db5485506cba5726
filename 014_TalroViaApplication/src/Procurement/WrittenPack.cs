using TalroVia.Core.Quantities;

namespace TalroVia.Application.Procurement;

/// <summary>A pack as written on a purchase line: its unit code, how many base units it holds,
/// and how many packs were counted.</summary>
public readonly record struct WrittenPack(string UnitCode, long Factor, decimal? Count, Unit? OwnUnit = null)
{
    /// <summary>A real pack: a unit code, a count, and at least two base units to the pack.</summary>
    public bool IsPack => !string.IsNullOrWhiteSpace(UnitCode) && Count.HasValue && Factor >= 2;

    /// <summary>No pack written.</summary>
    public static WrittenPack None => default;
}
