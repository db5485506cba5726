/*
 * Four voucher statuses numbered from one, under the StoreCreditVouchers feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.StoreCreditVouchers)]
public enum StoreCreditVoucherStatus
{
    Active = 1,
    UsedUp = 2,
    Ended = 3,
    Revoked = 4,
}
