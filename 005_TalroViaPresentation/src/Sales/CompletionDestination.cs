/*
 * Completion outputs run from Receipt at 1 through Invoice and WhatsAppPdf to WhatsAppJpg at 4.
 */
namespace TalroVia.Presentation.Sales;

public enum CompletionDestination
{
    Receipt = 1,

    Invoice,

    WhatsAppPdf,

    WhatsAppJpg
}
