using System.Threading;
using System.Threading.Tasks;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// How the finished return reaches storage.
/// </summary>
public interface IReturnDocumentWriter
{
    /// <param name="document">The return to write.</param>
    /// <param name="settlement">Where the money goes back, requested sides only.</param>
    /// <param name="restock">Decided here, so the write path does not decide it again.</param>
    /// <param name="context">The circumstances of the write.</param>
    Task<ReturnDocument> WriteAsync(
        ReturnDocument document,
        IReadOnlyList<ReturnSettlement> settlement,
        IReadOnlyList<ReturnRestock> restock,
        ReturnWriteContext context,
        CancellationToken cancellationToken = default);
}
