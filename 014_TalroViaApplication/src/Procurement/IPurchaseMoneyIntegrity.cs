namespace TalroVia.Application.Procurement;

/// <summary>
/// The purchase money's own cross-domain invariants, checked as operation independent of any particular
/// report. The warning a firing raises is a control, not a record: the 2026-04-27 invariant that one
/// allocation satisfies both the Allocations and PurchasePayments reports, re-targeted at purchase money.
/// </summary>
public interface IPurchaseMoneyIntegrity
{
    /// <summary>
    /// Runs the purchase-money checks and reports what they found; the trigger records what started
    /// the run.
    /// </summary>
    PurchaseMoneyIntegrityReport Run(PurchaseMoneyCheckTrigger trigger);
}
