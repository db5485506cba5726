namespace TalroVia.Application.Sales;

/// <summary>
/// The refund policy to apply.
///
/// A seam so the reading from the setting store stays in the concrete class that this
/// assembly never imports.
/// </summary>
public interface IRefundPolicySource
{
    /// <summary>
    /// Read at the moment of use, like INoReceiptPolicySource.Current, so a changed setting takes
    /// effect at once.
    /// </summary>
    RefundPolicy Current { get; }
}
