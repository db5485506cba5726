using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The outlay that settles a supplier's bills — the cash payment, the cheque, and the opening leg.
/// Paying a supplier releases no goods and so owns neither a register nor a stock ledger:
/// the money rows and the account entries the cash posting hands it are the whole of its write, in the
/// one transaction that carries the required idempotent message.
///
/// Kept in Application so the host's writer — which composes the balance read, the money adapter, and
/// the platform transaction boundary — is the single place that opens that boundary; the application
/// command calls this and translates the verdict.
/// </summary>
public interface ISupplierPaymentWriter
{
    /// <summary>
    /// Records the outlay for the actor, in the one transaction that also carries the idempotent
    /// message.
    /// </summary>
    Task<SupplierPaymentOutcome> PayAsync(
        Guid actorUid, PaySupplier request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Voids a payment for the actor; the verdict, not an exception, says how it ended.
    /// </summary>
    Task<SupplierPaymentOutcome> VoidAsync(
        Guid actorUid, VoidSupplierPayment request, CancellationToken cancellationToken = default);
}
