/*
 * Carries a write's status, new document uid and number, and two Money amounts named FromBefore
 * and ToBefore.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>Outcome of one <see cref="TransferReversalWrite"/>.</summary>
public readonly record struct TransferWriteResult(
    TransferWriteStatus Status,
    Guid Uid,
    string DocumentNumber,
    Money FromBefore,
    Money ToBefore)
{
    /// <summary>
    /// Not a positional member, so it stays null unless an object initializer sets it.
    /// </summary>
    public Money? OverdrawnFrom { get; init; }
}
