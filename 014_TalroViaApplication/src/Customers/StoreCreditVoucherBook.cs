using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// The issuance register of the "Kupon toko" tab: the coupons themselves
/// (<see cref="Vouchers"/>), the detail the page prints as totals, and the amount used in
/// the window, when known.
/// </summary>
[EditionFeature(Feature.CustomerFidelity)]
public sealed record StoreCreditVoucherBook(
    IReadOnlyList<StoreCreditVoucher> Vouchers,
    StoreCreditVoucherDetail Detail,
    Money? UsedInPeriod = null);
