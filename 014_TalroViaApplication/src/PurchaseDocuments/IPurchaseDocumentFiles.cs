/*
 * Declares saving, sharing to a phone number, and opening by path for a rendered purchase PDF.
 */
namespace TalroVia.Application.PurchaseDocuments;

public interface IPurchaseDocumentFiles
{
    Task<PurchaseDocumentFileResult> SaveAsync(PurchasePdfResult document, CancellationToken cancellationToken);
    Task<PurchaseDocumentFileResult> ShareAsync(PurchasePdfResult document, string phone, string message, CancellationToken cancellationToken);

    /// <summary>
    /// Implementers may leave this out; the default opens nothing and reports false.
    /// </summary>
    Task<bool> OpenAsync(string path, CancellationToken cancellationToken) => Task.FromResult(false);
}
