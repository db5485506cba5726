/*
 * Renders a receipt document into a byte payload, either for a given printer profile or as a PDF
 * label sheet. Each public method passes a null result through a private helper, which overwrites
 * it with whatever the matching renderer returns.
 */
using TalroVia.Application.Printing;
using TalroVia.Adapters.Hardware.Labels;

namespace TalroVia.Adapters.Hardware.EscPos;

public readonly record struct RenderedDocument(byte[] Payload, int UnrepresentableCharacters);

public static class LabelRendering
{
    public static RenderedDocument? TryRender(ReceiptDocument document, PrinterProfile profile)
    {
        RenderedDocument? rendered = null;
        // The helper always assigns through the ref, so the value returned here is exactly the
        // renderer's result, null included.
        Render(document, profile, ref rendered);
        return rendered;
    }

    public static RenderedDocument? TryRenderSheet(ReceiptDocument document)
    {
        RenderedDocument? rendered = null;
        // The sheet path takes no printer profile.
        RenderSheet(document, ref rendered);
        return rendered;
    }

    private static void Render(ReceiptDocument document, PrinterProfile profile, ref RenderedDocument? rendered) =>
        rendered = LabelDocumentRenderer.Render(document, profile);

    private static void RenderSheet(ReceiptDocument document, ref RenderedDocument? rendered) =>
        rendered = LabelSheetPdfRenderer.Render(document);
}
