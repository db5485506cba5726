using TalroVia.Application.Customers;

namespace TalroVia.Application.Sales;

/// <summary>
/// The store's switches for which ways a refund may leave the till.
/// </summary>
/// <remarks>
/// <para>This says nothing about who is allowed to ask. The permission to refund is checked before these
/// switches are consulted, and asking whether a switch is on is not a way past that check.</para>
/// </remarks>
public sealed record RefundPolicy(bool AllowMoneyBack, bool AllowStoreCredit, StoreCreditExpiry DefaultExpiry)
{
    /// <summary>
    /// The switches a store starts with: money back on, store credit off, and credit without an expiry.
    /// </summary>
    public static RefundPolicy Default { get; } = new(AllowMoneyBack: true, AllowStoreCredit: false, StoreCreditExpiry.None);

    /// <summary>Whether the store offers either way of refunding at all.</summary>
    public bool AllowsAnyRefund => AllowMoneyBack || AllowStoreCredit;
}
