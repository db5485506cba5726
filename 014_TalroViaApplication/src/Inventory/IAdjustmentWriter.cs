namespace TalroVia.Application.Inventory;

/// <summary>
/// The one way to change a shop's stock by hand. An <c>Outcome.Applied</c> means the
/// change happened and is on the books; anything else means nothing changed at all.
/// Losses, damage, cash returns and everything outside this boundary are their own activities
/// and their own registers — they do not come through here.
/// </summary>
public interface IAdjustmentWriter
{
    /// <summary>
    /// Posts the adjustment. <paramref name="registerUid"/> is the active register the document is
    /// posted from, when there is one the caller could name at all from its own standing: the one screen
    /// that is a register's work makes a backfill a named option and supplies
    /// this; every other posting site has no register of its own standing and keeps passing null here
    /// exactly as it did before this overload had a home — see the repository's own <c>ApplyAsync</c> for
    /// why carrying no register does not, by itself, name the main computer.
    /// </summary>
    Task<Domain.Inventory.AdjustmentOutcome> ApplyAsync(
        Guid actorUid, Guid? registerUid, Domain.Inventory.NewAdjustment request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Voids by posting a correcting adjustment, so the original is kept.
    /// </summary>
    Task<Domain.Inventory.AdjustmentOutcome> VoidAsync(
        Guid actorUid, Guid? registerUid, AdjustmentVoidRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends a batch of serials to a device product's already-posted opening-remainder or correction adjustment ON EVERY COMPUTER THAT HOLDS IT OFFLINE — Current_Stock itself trails the document, so a second register's unsynced posting is exactly the case this exists for and the conflict resolver cannot replay a shelf quantity. NOT a new stock-changing activity: every name this lands under already exists, and no product/batch line is added or edited; only Serial rows are inserted under those SAME lines. Never negative: a bundle already answered returns the stored answer exactly; a conflicting bundle is refused; a serial held by some other unit of this variant turns the WHOLE bundle back.
    /// </summary>
    Task<SerialIntakeWrite> RegisterSerialsAsync(
        Guid actorUid, Guid? registerUid, SerialIntakePlan plan, CancellationToken cancellationToken = default);

    /// <summary>The outcome a serial-intake bundle already recorded, by its client key — the same as a match found at write time, read back without a write, so a confirmed offline write stays retryable after its connection drops.</summary>
    SerialIntakeWrite FindIntake(Guid clientKey);
}
