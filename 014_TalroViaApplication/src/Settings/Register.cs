using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Application.Settings;

/// <summary>
/// A register, as the settings screen reads it — not the register as the domain entity
/// stores it.
/// </summary>
/// <remarks>
/// <para>
/// Held apart for the same reason <see cref="Location"/> is.
/// </para>
/// <para>
/// One record the write side and the read side share, so a row the editor wrote and a row the list
/// reads could not disagree about which members exist.
/// </para>
/// <para>
/// It carries <see cref="BranchUid"/> because a register belongs to a branch and the point of
/// creating one is so a setting can scope to it; listing every register across every branch and
/// letting the screen sort it out would make the wrong choice easy.
/// </para>
/// </remarks>
public sealed record Register
{
    /// <summary>Stable, so a setting scoped to the register keeps naming it across a rename.</summary>
    public required Guid Uid { get; init; }

    /// <summary>A register belongs to exactly one branch.</summary>
    public required Guid BranchUid { get; init; }

    /// <summary>The name a person picks it by.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// An optional code. One till in a shop has no use for codes; a chain has
    /// <c>BR3-TILL2</c> somewhere and wants them in the export.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>
    /// Where a sale at this register defaults to selling from; <c>null</c> when none is set.
    /// </summary>
    public Guid? DefaultSellFromUid { get; init; }

    /// <summary>Whether the register is in use.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>Soft-archived, like every other entity.</summary>
    public bool IsArchived { get; init; }
}
