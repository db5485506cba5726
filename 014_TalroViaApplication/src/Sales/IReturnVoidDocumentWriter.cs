/*
 * Declares the asynchronous writer that turns a return-void plan into its document.
 */
namespace TalroVia.Application.Sales;

/// <summary>Writes the void-return document.</summary>
public interface IReturnVoidDocumentWriter
{
    Task WriteAsync(ReturnVoidPlan plan, CancellationToken cancellationToken = default);
}
