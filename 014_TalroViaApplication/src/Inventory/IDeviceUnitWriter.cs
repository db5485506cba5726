using TalroVia.Domain.Inventory;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The SINGLE place a serial's device facts are read-modify-written and where a
/// state flip that carries a recorded device fact gets to stamp that fact's
/// EVENT in the same transaction.
/// </summary>
/// <remarks>
/// The event half is not a nicety — it is the COMMERCIAL truth of the stamp.
/// "Serial installation cycle age" documents, and the register ships, that the
/// field is written ONLY by the two sale routes and that no other product writer
/// may stamp one today. Without this the register ships a LIE: every BUYBACK_EXIT
/// and VENDOR_RETURN stamp reads as a sale cycle, a liquidation clock no customer
/// purchased, and a seller selling a stock device as second-hand bypasses the
/// Consignment Agreement vendor-pays rule. Binding the event to the state flip
/// closes it for EVERY state writer, present and future, in one place.
/// </remarks>
[EditionFeature(Feature.BrarivanRetail)]
public interface IDeviceUnitWriter
{
    // Callers pass sparse drafts; the core materialises versions, branch header,
    // idempotency fingerprint and change rows once against the current locked row.
    DeviceWriteResult SaveFacts(Serial after, Guid actor, IReadOnlyList<DeviceEventDraft> events);
    /// <summary>
    /// Takes the same arguments as SaveFacts.
    /// </summary>
    DeviceWriteResult Check(Serial after, Guid actor, IReadOnlyList<DeviceEventDraft> events);

    /// <summary>
    /// Takes an expected fromState beside the target state, and exactly one event draft for the
    /// move.
    /// </summary>
    DeviceWriteResult MoveState(Guid serialUid, SerialState fromState, SerialState toState, Guid actor, DeviceEventDraft move);

    /// <summary>
    /// Installed-on stamps go through SaveFacts, so they follow the same event and transaction
    /// rules as other fact writes.
    /// </summary>
    public DeviceWriteResult SaveInstalledOn(Serial after, Guid actor, IReadOnlyList<DeviceEventDraft> events)
        => SaveFacts(after, actor, events);
}
