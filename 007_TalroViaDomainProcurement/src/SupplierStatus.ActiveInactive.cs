namespace TalroVia.Domain.Procurement;

/// <summary>
/// Whether a supplier may be bought from now.
/// </summary>
public enum SupplierStatus
{
    /// <summary>
    /// Status only; an inactive supplier's phones stay searchable.
    /// </summary>
    Active,
    Inactive,
}
