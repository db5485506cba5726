/*
 * Lists and looks up store credit vouchers as of a supplied now, so results can depend on the time
 * passed in; revoke and edit run asynchronously with the acting user.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.StoreCreditVouchers)]
public interface IStoreCreditVoucherStore
{
    IReadOnlyList<StoreCreditVoucher> List(DateTimeOffset now);

    /// <summary>
    /// Half-open range: from is included and toExclusive is not, so one day runs from midnight to
    /// the next midnight.
    /// </summary>
    Money RedeemedBetween(DateTimeOffset from, DateTimeOffset toExclusive);

    StoreCreditVoucherDetail? Detail(Guid issueUid, DateTimeOffset now);

    StoreCreditVoucher? FindByNumber(string number, DateTimeOffset now);

    Task<StoreCreditVoucherChange> RevokeAsync(RevokeStoreCreditVoucher request, Guid userUid, CancellationToken cancellationToken);

    Task<StoreCreditVoucherChange> EditAsync(EditStoreCreditVoucher request, Guid userUid, CancellationToken cancellationToken);
}
