using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The read seam for refunds. Void status and per-line refunded amounts are computed from the
/// recorded return documents so the two can never disagree.
/// </summary>
public interface IReturnStore
{
    /// <summary>A return by its committed UID, or null.</summary>
    ReturnDocument? Find(Guid uid);

    /// <summary>
    /// The refunded quantity per sale line across the sale's returns excluding one
    /// return, so a pre-flight can see the sale as it would be with that return undone.
    /// By default no return is excluded.
    /// </summary>
    public long ReturnedScaledUnits(Guid saleLineUid, Guid excludingReturnUid) =>
        ReturnedScaledUnits(saleLineUid);

    /// <summary>The method UID → refunded amount map for a sale, excluding one return.</summary>
    public IReadOnlyDictionary<Guid, long> RefundedByMethod(Guid saleUid, Guid excludingReturnUid) =>
        RefundedByMethod(saleUid);
    /// <summary>
    /// All returns recorded for the sale. The default LiveForSale returns this same list, so an
    /// implementation that separates live returns must override LiveForSale.
    /// </summary>
    IReadOnlyList<ReturnDocument> ForSale(Guid saleUid);

    /// <summary>
    /// The sale's live returns. By default every return of the sale.
    /// </summary>
    public IReadOnlyList<ReturnDocument> LiveForSale(Guid saleUid) => ForSale(saleUid);

    /// <summary>The refunded quantity per sale line across the sale's returns.</summary>
    long ReturnedScaledUnits(Guid saleLineUid);

    /// <summary>
    /// The return that replaced a sale by an exchange (the replacement's committed UID is
    /// the replacement sale UID) — the provenance an exchange preview cites. Null when
    /// the sale never replaced anything.
    /// </summary>
    public ReturnDocument? ExchangedInto(Guid replacementSaleUid) => null;

    /// <summary>The refunded amount per method across the sale's returns.</summary>
    IReadOnlyDictionary<Guid, long> RefundedByMethod(Guid saleUid);

    /// <summary>
    /// The return already committed under a client key — the duplicate-request identity
    /// of one refund or exchange (a retry after any outcome). Null when this return has
    /// never arrived, which is the normal case.
    /// </summary>
    public ReturnDocument? FindByClientKey(Guid clientKey) => null;

    /// <summary>
    /// The refund settlement rows recorded with the return, for history.
    /// </summary>
    IReadOnlyList<ReturnSettlement> SettlementOf(Guid returnUid);
    /// <summary>
    /// The sale's void status, derived from its recorded returns like the refunded amounts, so the
    /// two cannot disagree.
    /// </summary>
    VoidRecord VoidOf(Guid saleUid);
}

/// <summary>One refund settlement row, recorded with the return for history.</summary>
public sealed record ReturnSettlement(
    Guid Uid,
    int LineNo,
    Guid MethodUid,
    string MethodName,
    PaymentBehaviourClass MethodClass,
    Money Amount,
    string Reference,
    int AccountCode = 0);

/// <summary>A refund method and its behaviour class.</summary>
public readonly record struct RefundMethod(Guid Uid, string Name, PaymentBehaviourClass Class, int AccountCode = 0);
