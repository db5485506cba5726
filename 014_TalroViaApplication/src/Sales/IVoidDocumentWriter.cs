namespace TalroVia.Application.Sales;

/// <summary>Writes the voided-copy receipt carrying the reason.</summary>
public interface IVoidDocumentWriter
{
    /// <summary>
    /// The record carries the reason the voided copy prints.
    /// </summary>
    Task WriteAsync(VoidRecord record, VoidWriteContext context, CancellationToken cancellationToken = default);
}
