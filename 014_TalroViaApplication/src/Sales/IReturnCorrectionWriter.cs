using System.Threading;
using System.Threading.Tasks;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The revised return, committed as a repair rather than a second return.
/// </summary>
public interface IReturnCorrectionWriter
{
    /// <param name="plan">The given settlement and restock, which replace the stored ones.</param>
    Task<ReturnDocument> ReplaceAsync(
        ReturnCorrectionPlan plan,
        CancellationToken cancellationToken = default);
}
