/*
 * Expiry choices for store credit; None is one, so zero names nothing.
 */
namespace TalroVia.Application.Customers;

public enum StoreCreditExpiryKind
{
    None = 1,
    OneWeek = 2,
    TwoWeeks = 3,
    OneMonth = 4,
    ThreeMonths = 5,
    SixMonths = 6,
    OneYear = 7,
    OnDate = 8,
}
