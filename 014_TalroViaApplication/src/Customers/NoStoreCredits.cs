using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

/// <summary>
/// The store-credit contract for a host that never opened one.
/// </summary>
/// <remarks>
/// Module: Customers. Every balance is zero, every history is empty, and no issue or voucher is ever found.
/// </remarks>
public sealed class NoStoreCredits : IStoreCreditStore
{
    private readonly Money zero;

    public NoStoreCredits(Currency currency)
    {
        // One zero, created for the given currency, is reused for every answer. A balance compared
        // or added to a real amount therefore carries the host's currency.
        zero = Money.Zero(currency);
    }

    public Money BalanceOf(Guid customerUid)
        => zero;

    public StoreCreditBalance BreakdownOf(Guid customerUid)
        => new(zero, zero, SoonestExpiry: null);

    /// <summary>
    /// limit is ignored, and the result is always empty whatever its value.
    /// </summary>
    public IReadOnlyList<StoreCreditEntry> History(Guid customerUid, int limit)
        => Array.Empty<StoreCreditEntry>();

    /// <summary>
    /// Returning null means no document number ever resolves to a store-credit issue.
    /// </summary>
    public StoreCreditEntry? FindIssued(string documentNumber)
        => null;

    public StoreCreditVoucherBalance? VoucherOf(Guid issueUid)
        => null;
}
