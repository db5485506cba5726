namespace TalroVia.Application.Sales;

/// <summary>What a refused serialised device carries for its notice: when and to whom it was sold,
/// and which IMEI of the pair was typed.</summary>
/// <param name="SoldOn">The business day the unit was sold, or null when it was not sold.</param>
/// <param name="CustomerName">Who bought it; empty when no sale or no customer is known.</param>
/// <param name="ImeiNumber">1 or 2 for the IMEI of a dual-SIM unit that was typed; 0 when the notice names no end.</param>
public sealed record DeviceRefusalFacts(DateOnly? SoldOn, string CustomerName, int ImeiNumber)
{
    /// <summary>The product, when the notice steers to an edit of it (an unpriced trade-in).</summary>
    public string ProductName { get; init; } = string.Empty;

    /// <summary>The code the cashier typed.</summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>The refused unit, so the cashier can be taken to price it; null when not known.</summary>
    public Guid? SerialUid { get; init; }
}
