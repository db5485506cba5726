namespace TalroVia.Application.Customers;

/// <summary>
/// What <see cref="GenerateCustomerCodeOperation"/> tells the customer screen. The
/// operation holds no UI element — it only decides and returns.
/// </summary>
public readonly record struct CustomerCodeOutcome(CustomerCodeVerdict Verdict, string Code)
{
    /// <summary>A verdict that issued nothing — no code is in it.</summary>
    public static CustomerCodeOutcome Refused(CustomerCodeVerdict verdict)
        => new(verdict, string.Empty);
}
