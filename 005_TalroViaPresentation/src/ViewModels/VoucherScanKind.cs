using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>What a scanned code turned out to be when read as a voucher.</summary>
[EditionFeature(Feature.Vouchers)]
public enum VoucherScanKind
{
    /// <summary>
    /// NotAScan is zero, so a default result means the code was not read as a voucher.
    /// </summary>
    NotAScan = 0,
    ThisShop = 1,
    OtherShop = 2,
    NotVerified = 3
}
