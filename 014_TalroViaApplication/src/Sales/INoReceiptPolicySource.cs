namespace TalroVia.Application.Sales;

/// <summary>The policy to apply, read at the moment of application. Mirrors <see cref="IRefundPolicySource"/>.</summary>
public interface INoReceiptPolicySource
{
    /// <summary>
    /// Read each time a policy is applied rather than kept, so a changed setting takes effect on
    /// the next sale.
    /// </summary>
    NoReceiptPolicy Current { get; }
}
