/*
 * Store credit entries per customer, and a balance split into redeemable and expired money.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

public sealed record StoreCreditEntry(
 Guid Uid, Guid CustomerUid, StoreCreditDirection Direction, Money Amount,
 string DocumentNumber, DateTimeOffset OccurredAtUtc, DateTimeOffset? ExpiresAtUtc = null);

public readonly record struct StoreCreditBalance(
 Money Redeemable, Money Expired, DateTimeOffset? SoonestExpiry)
{
 /// <summary>
 /// Adds both parts, e.g. 300 redeemable plus 50 expired gives 350.
 /// </summary>
 public Money Total => Redeemable + Expired;
}
