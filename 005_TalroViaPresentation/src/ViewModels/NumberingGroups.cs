using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The order the Numbers page lists its groups in, and the group each numbered document belongs to.
/// </summary>
[EditionFeature(Feature.NumberingEditor)]
public static class NumberingGroups
{
    /// <summary>The groups in the order the page shows them, which is their editor index order.</summary>
    public static IReadOnlyList<NumberingGroup> InOrder { get; } =
    [
        NumberingGroup.Selling,
        NumberingGroup.Buying,
        NumberingGroup.MoneyAndStock,
        NumberingGroup.StaffAndTill,
    ];

    /// <summary>
    /// The group a document type is listed under; anything not named lands in the money and stock
    /// group.
    /// </summary>
    public static NumberingGroup For(NumberedDocumentType documentType) => documentType switch
    {
        NumberedDocumentType.SalesInvoice or NumberedDocumentType.Receipt or NumberedDocumentType.SalesReturn
            or NumberedDocumentType.Exchange or NumberedDocumentType.CreditNote or NumberedDocumentType.Quotation
            or NumberedDocumentType.Estimate or NumberedDocumentType.SalesOrder or NumberedDocumentType.DeliveryNote
            or NumberedDocumentType.CustomerRefund or NumberedDocumentType.OnAccountSale => NumberingGroup.Selling,
        NumberedDocumentType.PurchaseOrder or NumberedDocumentType.GoodsReceipt or NumberedDocumentType.PurchaseBill
            or NumberedDocumentType.PurchaseReturn or NumberedDocumentType.DebitNote => NumberingGroup.Buying,
        NumberedDocumentType.RegisterSession or NumberedDocumentType.Payslip or NumberedDocumentType.StaffPayment
            or NumberedDocumentType.StaffAdvance or NumberedDocumentType.StaffLoan => NumberingGroup.StaffAndTill,
        _ => NumberingGroup.MoneyAndStock,
    };
}
