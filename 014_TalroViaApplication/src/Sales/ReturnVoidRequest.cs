namespace TalroVia.Application.Sales;

/// <summary>Undo one completed return: which return, why, and who approved it when someone had to.</summary>
/// <param name="ReturnUid">The return to undo.</param>
/// <param name="Reason">Why; a blank reason is refused.</param>
/// <param name="ApprovedBy">The approver, or null when the clerk acts on their own authority.</param>
public readonly record struct ReturnVoidRequest(Guid ReturnUid, string Reason, Guid? ApprovedBy = null);
