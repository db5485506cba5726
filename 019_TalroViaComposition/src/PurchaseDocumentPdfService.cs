/*
 * Turns purchase orders, return notes and payment vouchers into PDF results, and orders into share
 * messages. Each call builds a fresh composer from what the two factories currently return, has it
 * lay out the sheet or message, then passes any sheet to the PDF renderer.
 */
using TalroVia.Adapters.Hardware.PurchaseDocuments;
using TalroVia.Application.PurchaseDocuments;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.PurchaseDocuments;

namespace TalroVia.Composition;

/// <summary>
/// The real <see cref="IPurchaseDocumentPdf"/>: composes the presentation
/// composer's sheet with the document localiser and the value formatter,
/// then renders the bytes through the PDF renderer.
/// </summary>
internal sealed class PurchaseDocumentPdfService : IPurchaseDocumentPdf
{
    /// <summary>
    /// Factories rather than instances, invoked again for every document, so each document uses
    /// whatever localiser and formatter they return at that moment.
    /// </summary>
    private readonly Func<ILocaliser> documentLocaliser;
    private readonly Func<IValueFormatter> formatter;

    public PurchaseDocumentPdfService(Func<ILocaliser> documentLocaliser, Func<IValueFormatter> formatter)
    {
        ArgumentNullException.ThrowIfNull(documentLocaliser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.documentLocaliser = documentLocaliser;
        this.formatter = formatter;
    }

    public PurchasePdfResult RenderOrder(PurchaseOrderPdfInput order)
        => PurchaseSheetPdf.Render(Composer().Order(order));

    public string OrderShareMessage(PurchaseOrderPdfInput order) => Composer().OrderShareMessage(order);

    public PurchasePdfResult RenderReturnNote(ReturnNotePdfInput note)
        => PurchaseSheetPdf.Render(Composer().ReturnNote(note));

    public PurchasePdfResult RenderVoucher(PaymentVoucherPdfInput voucher)
        => PurchaseSheetPdf.Render(Composer().Voucher(voucher));

    /// <summary>
    /// A new composer per call, so nothing carries over from one document to the next.
    /// </summary>
    private PurchaseDocumentComposer Composer() => new(documentLocaliser(), formatter());
}
