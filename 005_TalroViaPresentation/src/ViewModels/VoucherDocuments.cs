using TalroVia.Application.Customers;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Per-action document callbacks for the store-credit voucher
/// screen.
/// </summary>
[EditionFeature(Feature.FinanceReporting)]
public sealed record VoucherDocuments(
    Func<StoreCreditVoucher, VoucherHolder, CancellationToken,
        Task<string>> Print,
    Func<StoreCreditVoucher, VoucherHolder, CancellationToken,
        Task<string>> Share);
