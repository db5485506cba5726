/*
 * Ten voucher change outcomes numbered from one; zero matches none, so an unset verdict stands
 * apart.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.StoreCreditVouchers)]
public enum StoreCreditVoucherVerdict
{
    Done = 1,
    Unknown = 2,
    ReasonRequired = 3,
    NothingLeft = 4,
    AlreadyRevoked = 5,
    Moved = 6,
    NothingChanged = 7,
    ExpiryInPast = 8,
    NotPermitted = 9,
    Failed = 10,
}
