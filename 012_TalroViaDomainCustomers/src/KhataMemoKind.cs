namespace TalroVia.Domain.Customers;

/// <summary>
/// The kind of movement a customer khata memo carries.
/// </summary>
public enum KhataMemoKind
{
    /// <summary>
    /// A sale that was paid within the same document.
    /// </summary>
    SalePaid = 1,
    /// <summary>
    /// A return credited to the customer's account.
    /// </summary>
    ReturnRefunded = 2,
    /// <summary>
    /// The shop bought goods back from the customer.
    /// </summary>
    BoughtFromCustomer = 3
}

/// <summary>
/// The states a customer-khata memo can be in.
/// </summary>
public enum KhataMemoState
{
    /// <summary>
    /// A standing memo.
    /// </summary>
    Standing = 1,
    /// <summary>
    /// A memo that was voided.
    /// </summary>
    Voided = 2,
    /// <summary>
    /// A memo that was corrected.
    /// </summary>
    Corrected = 3
}
