/*
 * How a scan reads as a voucher: not a scan, this shop, other shop, unverified.
 */
namespace TalroVia.Presentation.ViewModels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Vouchers)]
public enum VoucherScanKind
{
    NotAScan = 0,
    ThisShop = 1,
    OtherShop = 2,
    NotVerified = 3,
}
