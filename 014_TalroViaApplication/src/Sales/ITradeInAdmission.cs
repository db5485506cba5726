using TalroVia.Application.Security;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Sales;

/// <summary>
/// The trade-in admission seam: consulted by <see cref="ISaleFinalisation"/> before any line is recorded.
/// </summary>
public interface ITradeInAdmission
{
    /// <param name="actor">The cashier completing the sale being admitted.</param>
    /// <param name="draft">The complete draft whose trade-in lines are being admitted.</param>
    /// <returns><see cref="SaleFinalisationVerdict.RefusedTradeInUnavailable"/>, <see cref="SaleFinalisationVerdict.RefusedTradeInNotPermitted"/>, or <see cref="SaleFinalisationVerdict.RefusedTradeInApproval"/>; <b>null</b> when every condition passes.</returns>
    Task<SaleFinalisationVerdict?> CheckAsync(UserActor actor, SaleDraft draft, CancellationToken cancellationToken = default);
}
