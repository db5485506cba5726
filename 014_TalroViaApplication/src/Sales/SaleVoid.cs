namespace TalroVia.Application.Sales;

/// <summary>Void one finalised sale: which sale, why, and who approved it when someone had to.</summary>
/// <param name="SaleUid">The sale to void.</param>
/// <param name="Reason">Why; printed on the voided copy. A blank reason is refused.</param>
/// <param name="ApprovedBy">The approver, or null when the clerk acts on their own authority.</param>
public readonly record struct SaleVoid(Guid SaleUid, string Reason, Guid? ApprovedBy);
