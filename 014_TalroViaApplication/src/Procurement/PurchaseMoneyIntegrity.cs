/*
 * Declares the result shapes of a purchase money check: each finding names one document and pairs
 * the expected amount with the found one, and a report groups findings under the check's trigger.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>One disagreement between the register and the ledger, carrying BOTH numbers.</summary>
public readonly record struct PurchaseMoneyFinding(
    PurchaseMoneyDiscrepancy Discrepancy,
    Guid DocumentUid,
    string DocumentNumber,
    Guid SupplierUid,
    Money Expected,
    Money Found);

public readonly record struct PurchaseMoneyIntegrityReport(
    PurchaseMoneyCheckTrigger Trigger,
    int PaymentsExamined,
    int BillsExamined,
    IReadOnlyList<PurchaseMoneyFinding> Findings)
{
    /// <summary>
    /// A report is clean only when it has no findings; the payment and bill counts do not affect
    /// it.
    /// </summary>
    public bool IsClean => Findings.Count == 0;
}
