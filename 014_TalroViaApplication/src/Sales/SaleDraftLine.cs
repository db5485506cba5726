using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// One line of a sale being confirmed: what was asked for and what the domain calculated for it.
/// </summary>
/// <param name="InPack">Whether the line belongs to a pack.</param>
public readonly record struct SaleDraftLine(CartLineInput Input, CartLineCalculation Calculated,
    bool InPack = false);
