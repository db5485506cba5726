/*
 * Describes a replacement item's product, quantity, unit price, amount and optional serial; InPack
 * defaults to false.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

public sealed record ReturnReplacementLine(
    string Product,
    Quantity Quantity,
    Money UnitPrice,
    Money Amount,
    string? Serial,
    bool InPack = false);
