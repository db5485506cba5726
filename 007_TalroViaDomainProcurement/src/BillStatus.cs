namespace TalroVia.Domain.Procurement;

/// <summary>
/// A bill's payment state.
/// </summary>
public enum BillStatus
{
    /// <summary>
    /// Numbered from 1, so a zero value is none of these.
    /// </summary>
    Any = 1,
    Unpaid = 2,
    PartiallyPaid = 3,
    Paid = 4,
    Overdue = 5,
    Voided = 6,
}
