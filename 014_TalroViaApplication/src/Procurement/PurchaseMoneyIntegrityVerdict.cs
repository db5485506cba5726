/*
 * Clean is zero. BookedMoneyDisagrees takes its number from InvariantViolationReason, so both
 * carry the same value.
 */
using TalroVia.Core.Metrics;

namespace TalroVia.Application.Procurement;

public enum PurchaseMoneyIntegrityVerdict : int
{
    Clean = 0,
    BookedMoneyDisagrees = InvariantViolationReason.BookedMoneyDisagrees,
}
