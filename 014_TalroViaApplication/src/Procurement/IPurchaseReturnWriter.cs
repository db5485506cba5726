using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The application port the host's writer adapts — the credit leg Procurement does not own. Kept
/// here so Procurement names none of it.
/// </summary>
public interface IPurchaseReturnWriter
{
    /// <remarks>
    /// <paramref name="actorUid"/> is the user the return is recorded against, so the money from its
    /// charge leg names the signer.
    /// </remarks>
    Task<PurchaseReturnOutcome> ReturnAsync(
        Guid actorUid, RecordPurchaseReturn request, CancellationToken cancellationToken = default);
}
