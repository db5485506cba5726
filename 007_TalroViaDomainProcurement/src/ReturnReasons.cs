namespace TalroVia.Domain.Procurement;

/// <summary>
/// Reasons for returning stock to its supplier.
///
/// Deliberately a thicker list than the customer side. "I changed my mind" is not something a supplier takes stock
/// back for, and every option here has to map onto a credit note an accountant can reconcile against the supplier's
/// own paperwork.
/// </summary>
public static class ReturnReasons
{
    /// <summary>
    /// A single pipe-separated string; splitting on the pipe gives the options in the order listed.
    /// </summary>
    public const string Shipped = "Damaged|Expired|Wrong item|Excess supply|Quality issue|Price dispute|Other";
}
