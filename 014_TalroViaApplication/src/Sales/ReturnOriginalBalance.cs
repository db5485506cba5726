/*
 * Holds the original sale total, the amount already returned and the amount still returnable.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

public sealed record ReturnOriginalBalance(Money SaleTotal, Money Returned, Money StillReturnable);
