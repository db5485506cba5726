/*
 * Asks asynchronously about a FundsShortfall and returns a FundsAnswer; the token defaults to
 * CancellationToken.None.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Presentation.ViewModels;

public interface IFundsGuidance
{
    Task<FundsAnswer> AskAsync(
        FundsShortfall shortfall,
        CancellationToken cancellationToken = default);
}
