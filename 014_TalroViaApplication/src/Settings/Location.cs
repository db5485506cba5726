using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Application.Settings;

/// <summary>
/// A location, as the settings screen reads it — not the location as the domain entity stores
/// it.
/// </summary>
/// <remarks>
/// <para>
/// One record the write side and the read side share, so a row the editor wrote and a row the list
/// reads could not disagree about which members exist.
/// </para>
/// <para>
/// It carries <see cref="BranchUid"/> because a location belongs to a branch and the point of
/// creating one is so a setting can scope to it; listing every location across every branch and
/// letting the screen sort it out would make the wrong choice easy.
/// </para>
/// </remarks>
public sealed record Location
{
    /// <summary>Stable, so a setting scoped to the location keeps naming it across a rename.</summary>
    public required Guid Uid { get; init; }

    /// <summary>A location belongs to exactly one branch, and a setting can scope to it.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>The name a person picks it by.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// An optional code. A shop with one till and one backroom has no use for codes; a chain
    /// has <c>BR3-TILL2</c> somewhere and wants them in the export.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Which kind of location this is, as its stored number.</summary>
    public int Kind { get; init; } = 1;

    /// <summary>Free text.</summary>
    public string Address { get; init; } = string.Empty;

    /// <summary>Whether stock here counts as sellable.</summary>
    public bool IsSellableFrom { get; init; } = true;

    /// <summary>Whether the location is in use.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>Soft-archived, like every other entity.</summary>
    public bool IsArchived { get; init; }
}
