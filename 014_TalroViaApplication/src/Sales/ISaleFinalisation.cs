using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Sales;

/// <summary>
/// The SELL action and the ONE write it commits. It takes NOTHING the screen computed:
/// the draft's lines are re-resolved against current rules, every total is re-derived from the sale's
/// rounding and tax configuration, the terms and calendar are re-checked, and the stock is checked
/// against the SAME counter every movement uses. It is the only place that
/// lands a SALE, a SETTLEMENT and its STOCK together, on one journal entry, and it names the row the
/// thermal print is read from. The edition is NOT checked here (§24): stocking is all editions, an
/// admitted sale must not become forbidden mid-life.
/// </summary>
[NoEntitlementCheck("LIC-ENT-004, PC-14")]
public interface ISaleFinalisation
{
    /// <summary>
    /// Only a verdict of Completed or Replayed completes the journey; every other verdict leaves
    /// the till's sale open.
    /// </summary>
    Task<SaleFinalisationResult> FinaliseAsync(SaleDraft draft, Guid userUid, CancellationToken cancellationToken = default);
}
