using System.Collections.Immutable;
using TalroVia.Core.Idempotency;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// Quantity is how much of the referenced sale line comes back.
/// </summary>
public readonly record struct ReturnedLine(Guid SaleLineUid, Quantity Quantity)
{
    /// <summary>What the customer presents, when the goods carry a serial.</summary>
    public string PresentedSerial { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty string rather than null when no reason is given.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
}
