using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// A receipt offered as a candidate for the next bill — enough to judge it and to let the cashier
/// override the price on its lines.
/// </summary>
/// <remarks>
/// Also carries <c>NoBillExpected</c> / <c>LiveBillNumber</c> so a preview can judge whether the
/// receipt may still be billed.
/// </remarks>
[EditionFeature(Feature.BillPerSupplier)]
public sealed record BillableReceipt(
    Guid ReceiptUid,
    string DocumentNumber,
    Guid SupplierUid,
    Guid LocationUid,
    DateTimeOffset ReceivedAtUtc,
    bool IsVoided,
    bool NoBillExpected,
    string LiveBillNumber,
    IReadOnlyList<BillableReceiptLine> Lines);

/// <summary>
/// Everything a preview needs in order to judge a proposed bill:
/// which supplier, which receipts, at which cashier prices, and — optionally — the date the bill
/// says and the money the shop paid with it.
/// </summary>
[EditionFeature(Feature.BillPerSupplier)]
public sealed record BillPreviewQuestion(
    Guid SupplierUid,
    IReadOnlyList<Guid> ReceiptUids,
    IReadOnlyList<BillLinePrice> Prices,
    DateOnly? BillDate = null,
    Money? AmountPaid = null);

/// <summary>
/// The answer to a preview: the receipts, the totals, the policy verdict, and the ledger balances
/// before and after the bill would be posted.
/// </summary>
[EditionFeature(Feature.BillPerSupplier)]
public sealed record BillPreview(
    EnterBillVerdict Verdict,
    IReadOnlyList<PricedBillLine> Lines,
    Money ReceiptsValue,
    Money BillTotal,
    Money Difference,
    Money OwedMore,
    LedgerBalance? BalanceNow,
    LedgerBalance? BalanceAfter,
    DateOnly? DueOn,
    int PaymentTermsDays,
    string DuplicateOfDocumentNumber = "",
    string BlockingBillNumber = "")
{
    /// <summary>The priced lines, never null.</summary>
    public IReadOnlyList<PricedBillLine> Items => Lines ?? [];
}
