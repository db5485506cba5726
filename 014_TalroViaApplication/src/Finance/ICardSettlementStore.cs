using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>Stores card settlements and the card legs still waiting to be settled.</summary>
public interface ICardSettlementStore
{
    /// <summary>
    /// upToDay bounds the legs offered. Legs after that day stay unsettled for a later run.
    /// </summary>
    IReadOnlyList<UnsettledLeg> UnsettledLegs(FinancialAccount card, DateOnly upToDay);

    /// <summary>
    /// Returns false when nothing was created, so callers must check it rather than assume a write.
    /// </summary>
    bool Create(CardSettlementWrite write);

    CardSettlementRecord Find(Guid uid);

    IReadOnlyList<CardSettlementRecord> Waiting();

    IReadOnlyList<CardSettlementRecord> Recent(int limit);

    void NoteReason(Guid uid, CardSettlementReason reason);

    /// <summary>
    /// Returns false when the settlement was not skipped. The day and actor record who skipped it
    /// and when.
    /// </summary>
    bool Skip(Guid uid, Guid actorUid, DateOnly day);
}
