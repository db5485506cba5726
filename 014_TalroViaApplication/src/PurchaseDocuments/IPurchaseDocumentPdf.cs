namespace TalroVia.Application.PurchaseDocuments;

/// <summary>
/// Makes a purchase document's PDF and an order's share text. One interface, so the
/// "one English template" invariant has exactly one home to live in and one place a host swaps text.
/// </summary>
public interface IPurchaseDocumentPdf
{
    /// <summary>
    /// Each render answers with a result rather than throwing, so the screen can say what went
    /// wrong.
    /// </summary>
    PurchasePdfResult RenderReturnNote(ReturnNotePdfInput note);
    PurchasePdfResult RenderVoucher(PaymentVoucherPdfInput voucher);
    PurchasePdfResult RenderOrder(PurchaseOrderPdfInput order);

    /// <summary>
    /// The words a share sends with this order — the order's own number and its money.
    /// </summary>
    string OrderShareMessage(PurchaseOrderPdfInput order);
}
