/*
 * Carries what a cashier enters for a line the catalogue does not hold.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

public readonly record struct CustomItemRequest(string Description, Money UnitPrice, Quantity Quantity);
