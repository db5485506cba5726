namespace TalroVia.Application.Printing;

/// <summary>
/// A request to open the cash drawer outside a sale, with the reason the operator gave.
/// </summary>
public readonly record struct NoSaleDrawerRequest(string? Reason);
