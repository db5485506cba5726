using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>
/// Storage for sales that were set aside rather than paid for or deleted.
/// </summary>
public interface IHeldOrderStore
{
    /// <summary>
    /// Stores a sale's lines.
    /// </summary>
    void Hold(
        Guid uid,
        string reference,
        string name,
        Guid heldByUid,
        CartStateProjection cart,
        Money total);

    /// <summary>
    /// A page of one register's held orders, each an index row and not its lines.
    /// </summary>
    IReadOnlyList<HeldOrderSummary> List(Guid registerUid, int limit);

    /// <summary>
    /// Every held order this register has, as an authoritative count rather than one the till
    /// could have counted down unseen.
    /// </summary>
    int Count(Guid registerUid);

    /// <summary>
    /// Gives the index row only; use Read for the lines.
    /// </summary>
    HeldOrderSummary Find(Guid uid);

    /// <summary>
    /// The lines of a held sale, for restoring it.
    /// </summary>
    CartStateProjection Read(Guid uid);

    /// <summary>
    /// Claims a held sale for restoring. Held sales are shared between registers, so this is
    /// what stops two of them taking the same order and recording a sale twice.
    /// </summary>
    bool Claim(Guid uid, Guid byUid, DateTimeOffset atUtc);

    /// <summary>
    /// Gives up a claim taken with Claim, so another register can restore the order.
    /// </summary>
    void Release(Guid uid);

    /// <summary>
    /// Deletes the held order itself.
    /// </summary>
    void Remove(Guid uid);

    /// <summary>
    /// The next reference to take. Derived from the held rows rather than counted, so a held
    /// order made on another machine cannot be handed a reference this register already has.
    /// </summary>
    HeldOrderReference NextReference(Guid branchUid);

    /// <summary>The machine this process is.</summary>
    HeldOrderOwner Self();

    /// <summary>
    /// Make a held order yours. Compare-and-set on the ownership fence this till last saw: if
    /// another machine moved the order first this answers false and the caller says so, because
    /// silently taking it over would put one order on two screens - which is the whole problem
    /// this exists to stop.
    /// </summary>
    bool TakeOwnership(Guid uid, HeldOrderOwner owner, long fence, long expectedFence);
}
