using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// The settled result of one return attempt. <see cref="Applied"/> is the single
/// <b>applied/refused</b> predicate every caller uses — whether stock
/// and the supplier balance were reversed.
/// </summary>
public readonly record struct PurchaseReturnOutcome(
    PurchaseReturnVerdict Verdict,
    Guid ReturnUid,
    string DocumentNumber,
    Money Total,
    bool SupplierNowOwesShop,
    Quantity Returnable,
    bool Replayed = false,
    IReadOnlyList<DeviceIntaked>? Devices = null)
{
    /// <summary>
    /// The outcome of a refused return — nothing written, every figure zero. A
    /// NAMED builder rather than positional nulls, so a refusal site can never
    /// transpose them.
    /// </summary>
    public static PurchaseReturnOutcome Refused(PurchaseReturnVerdict verdict, Currency currency) =>
        new(verdict, Guid.Empty, string.Empty, Money.Zero(currency), false, default);

    /// <summary>Whether the debit note was recorded — stock left and the supplier credited.</summary>
    public bool Applied => Verdict is PurchaseReturnVerdict.Recorded;
}
